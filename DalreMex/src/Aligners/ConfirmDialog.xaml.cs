/*
 * A modal WPF window that reports the user's choice through DialogResult: true on confirm or
 * Return, false on cancel.
 */
using System.Windows;
using System.Windows.Input;

namespace DalreMex.Aligners{
    /// <summary>
    /// Interaction logic for ConfirmDialog.xaml
    /// </summary>
    public partial class ConfirmDialog : Window{
        public ConfirmDialog(){
            this.InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e){
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return this value.
            this.DialogResult = true;
        }

        private void AlignerOnBn_KeyDown(object sender, KeyEventArgs e){
            if (e.Key != Key.Return)
                return;

            // Null arguments are fine because the confirm handler reads neither.
            this.Button_Click(null, null);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e){
            this.DialogResult = false;
        }

        private void StageNumberTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e){
        }
    }
}

/*
 * Dialog that closes as accepted only when both text boxes are empty or numeric, and otherwise
 * stays open. A caller reads Automatic afterward to tell the automatic choice from a manual one.
 */
using GarroLix;
using System.Windows;
using System.Windows.Input;

namespace DalreMex.Aligners
{
    /// <summary>
    /// Interaction logic for ModifyIPR.xaml
    /// </summary>
    public partial class ModifyIPR : Window
    {
        public bool Automatic { get; set; }

        public ModifyIPR()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            double num;
            // An empty box counts as valid. Text such as "1.5" passes, while "abc" leaves the
            // dialog open with no message.
            if (IPRTbox.Text == "" || double.TryParse(IPRTbox.Text, out num))
            {
                int num1;
                if (StartingAtTbox.Text == "" || int.TryParse(StartingAtTbox.Text, out num1))
                {
                    DialogResult = true;
                }
            }            
        }

        private void AlignerOnBn_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                Button_Click(null, null);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void AutomaticButton_Click(object sender, RoutedEventArgs e)
        {
            Automatic = true;
            // Accepts without checking either text box.
            DialogResult = true;
        }

        private void StageNumberTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }
    }
}

/*
 * Dialog asking for a stage number: OK or Enter closes it only when the text parses as an integer,
 * Cancel returns false, and a checkbox that is hidden at start disables the text box while
 * checked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace DalreMex.Aligners
{
    public partial class SetAttachmentOnStage : Window
    {

        public SetAttachmentOnStage()
        {
            InitializeComponent();
            // Collapsed here, so the end-stage option stays out of view until something makes it
            // visible.
            EndStageCb.Visibility = Visibility.Collapsed;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            int StageNumber;

            // Any Int32 passes, so "0" or "-3" closes the dialog, while "abc" or a number beyond
            // int range leaves it open.
            if (int.TryParse(StageNumberTextBox.Text, out StageNumber))
            {
                DialogResult = true;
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

        private void StageNumberTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void EndStageCb_Checked(object sender, RoutedEventArgs e)
        {
            StageNumberTextBox.IsEnabled = false;
        }

        private void EndStageCb_Unchecked(object sender, RoutedEventArgs e)
        {
            StageNumberTextBox.IsEnabled = true;
        }
    }
}

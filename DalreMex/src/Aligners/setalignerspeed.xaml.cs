/*
 * Confirmation dialog that closes with a true result from its button or from Enter in the speed
 * box; no value is read or checked here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalreMex.Aligners
{
    public partial class SetAlignerSpeed : Window
    {
        public SetAlignerSpeed()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender_, RoutedEventArgs e_)
        {
            DialogResult = true;
        }

        private void SpeedTb_KeyDown(object sender_, KeyEventArgs e_)
        {
            // Passing nulls works because Button_Click ignores both arguments.
            if (e_.Key == Key.Return)
                Button_Click(null, null);
        }
    }
}

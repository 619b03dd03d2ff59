using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// Asks to confirm sending data to the named destination.
    /// </summary>
    public partial class Dialog : Window
    {
        public Dialog(string destination)
        {
            InitializeComponent();
            Title = destination;
            MessageTb.Text = $"Send the data to {destination}?";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}

/*
 * A modal dialog window whose strip button confirms the dialog for the code that opened it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

using DalreMex;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for StripWindow.xaml
    /// </summary>
    public partial class StripWindow : Window
    {
        public StripWindow()
        {
            InitializeComponent();
        }

        private void StripBn_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window, so the caller's ShowDialog then returns true.
            this.DialogResult = true;
        }
    }
}

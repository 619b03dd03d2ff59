/*
 * A modal dialog window whose button handler reports acceptance back to the code that opened it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

using DalreMex;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for RootCut.xaml
    /// </summary>
    public partial class RootCut : Window
    {
        public RootCut()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog and makes the caller's ShowDialog return true.
            this.DialogResult = true;
        }
    }
}

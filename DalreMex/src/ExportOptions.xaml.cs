/*
 * WPF dialog for picking an axis or a global export mode: each toggle's Checked handler sets
 * AxisMode and enables the Export button, and the caller reads AxisMode once ShowDialog returns
 * true.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for ExportOptions.xaml
    /// </summary>
    public partial class ExportOptions : Window
    {
        public ExportOptions()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Defaults to false, so it reads the same as global mode when neither toggle was checked.
        /// </summary>
        public bool AxisMode { get; set; }

        private void ToggleButton_OnChecked(object sender, RoutedEventArgs e)
        {
            this.AxisMode = true;
            ExportButton.IsEnabled = true;
        }

        private void GlobalToggleButton_OnChecked(object sender, RoutedEventArgs e)
        {
            this.AxisMode = false;
            ExportButton.IsEnabled = true;
        }

        private void ExportButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and becomes the value returned by ShowDialog.
            this.DialogResult = true;
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}

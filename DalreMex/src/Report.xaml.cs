using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// Shows the treatment report text (exercises and symbols) of the case.
    /// </summary>
    public partial class Report : Window
    {
        public Report(string reports, object report)
        {
            InitializeComponent();
            ReportTb.Text = reports;
            ReportData = report;
        }

        /// <summary>
        /// The report the text was taken from.
        /// </summary>
        public object ReportData { get; }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

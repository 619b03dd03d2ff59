using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// Shown after the doctor approved the planning of the case.
    /// </summary>
    public partial class CaseApproveWindow : Window
    {
        public CaseApproveWindow()
        {
            InitializeComponent();
            MessageTb.Text = $"Case {App.Caseid} has been approved.";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

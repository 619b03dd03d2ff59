using System.Windows;
using System.Windows.Controls;

namespace DalreMex
{
    /// <summary>
    /// The approve panel: comments for the revision and the doctor's approval.
    /// </summary>
    public partial class AproveControl : UserControl
    {
        public AproveControl()
        {
            InitializeComponent();
        }

        public MainWindow MainWindow { get; set; }

        public MainWindow mainWin
        {
            get => MainWindow;
            set => MainWindow = value;
        }

        /// <summary>
        /// Hands the approval on; true when every technician's approval is in, so the case may
        /// close.
        /// </summary>
        public bool SendToApproveManager()
        {
            return AllApprovedCb.IsChecked == true;
        }

        public async void ApproveBn_Click(object sender, RoutedEventArgs e)
        {
            await MainWindow.Button_approve_Click_8(sender, e);
        }

        private void ResetAllToothTransformationsBn_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.ReviseSetupControl.OnResetTransformations();
        }
    }
}

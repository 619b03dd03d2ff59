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
        /// Hands the signed-in user's approval to the case's approval log; true when the log holds
        /// the approvals the case needs (the ApprovalLevel argument, 1 by default).
        /// </summary>
        public bool SendToApproveManager()
        {
            var log = new ApprovalMessages(MainWindow.caseid);
            log.WriteLine(MessageTypes.APPROVED, App.UserId, "case");
            return log.Approvals() >= MainWindow.approvalLevel;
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

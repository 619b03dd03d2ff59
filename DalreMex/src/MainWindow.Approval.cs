using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using TorviLio;

namespace DalreMex
{
    /// <summary>
    /// The doctor's approval of a case (MainWindow.ApprovalSigning): the approval request, the revision request, the e-mail to the
    /// patient, the saves before signing and the automation status.
    /// </summary>
    public partial class MainWindow
    {
        private readonly AutomationStatus _automatic = new AutomationStatus();

        // The case closes once every approval is in and the doctor gives the last one; a
        // technician's last approval approves the order without closing the case.
        private static bool allApproved(bool approvedByAll) => approvedByAll && App.CurrentRole.Name == "Doctor";

        // The password the doctor signed with (SignOrder), for the approval request.
        private string _signPassword;

        /// <summary>
        /// Approves the order with the signed-in doctor's account; the aligners of the appointment are the ones approved.
        /// </summary>
        private void ApproveCase(object orderId, object aligners, object treatmentPlan, bool closeCase)
        {
            var order = Convert.ToString(orderId);
            // The callers pass the order as the treatment plan; the setup approved is the one shown.
            var approved = PortalCoreApproveSetup(int.TryParse(order, out var id) ? id : caseid, App.UserId, _signPassword,
                MainViewModel.CurrentSetup);
            _logger.Log($"Order {order} approved: {approved} (close case: {closeCase}, aligners: {JsonConvert.SerializeObject(aligners)})", LoggingLevel.INFO);
        }

        /// <summary>
        /// Sends the revision comments as a revision request of the order, signed as the approval is (the signed-in
        /// user and the password typed in SignOrder), and tells the user whether portal-core took it.
        /// </summary>
        private void SendRevisionComments_Click(object sender, RoutedEventArgs e)
        {
            if (RevisionCommentsTextBox.Text.Length <= 1)
            {
                MessageBox.Show("Please enter some revision comments");
                return;
            }
            var so = new SignOrder { UserTB = { Text = App.UserId, IsEnabled = false }, MainWindow = this };
            GrayedOutBorder.Visibility = Visibility.Visible;
            so.ShowDialog();
            GrayedOutBorder.Visibility = Visibility.Collapsed;
            if (!so.Result)
                return;
            // The doctor's changes are saved with the request, as the signing dialog tells the user.
            Button_SaveAdvanced_Click_10(null, null);
            var sent = false;
            try
            {
                sent = PortalCoreReviseSetup(int.TryParse(MainViewModel.ModelStatus.Order, out var id) ? id : caseid,
                    RevisionCommentsTextBox.Text, App.UserId, so.PasswordTB.Password);
            }
            catch (Exception ex)
            {
                _logger.LogException("MainWindow => SendRevisionComments_Click", ex);
            }
            MessageBox.Show(this, sent ? "The revision request was sent." : "The revision request was not sent. Please try again.", "Revision request");
        }

        /// <summary>
        /// Asks for the patient's e-mail and queues the approval mail (the e-mail is sent by the backend's queue consumer).
        /// </summary>
        private void SendEmailToApprove()
        {
            if (AutomaticProces)
                return;
            var window = new EmailWindow { CaseNumber = caseid, PatientName = PatientName, Owner = this };
            window.NameTb.Text = PatientName;
            window.ShowDialog();
        }

        /// <summary>
        /// Saves the case's ALB file, as the save button does.
        /// </summary>
        private void ExecuteSave()
        {
            SaveAlb_OnClick(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Saves the setups (the revisions) before the signature is added to them, the setup on screen stored under
        /// its name first, as SaveRevision does.
        /// </summary>
        private async void Button_SaveAdvanced_Click_10(object sender, RoutedEventArgs e)
        {
            MainViewModel.CloudRevisions = MainViewModel.GetRevisions();
            if (MainViewModel.CurrentSetup != null)
                MainViewModel.CloudRevisions[MainViewModel.CurrentSetup] = MainViewModel.GetCurrentRevision(MainViewModel.CurrentSetup, true);
            await MainViewModel.SaveRevisions(false);
        }

        /// <summary>
        /// The automatic approval ends the run.
        /// </summary>
        private void MergeUpperAndLowerCasesWindow_Closed(object sender, EventArgs e)
        {
            RemoveLockFile();
            Close();
        }

        /// <summary>
        /// Where an automatic run stands; written next to the case files for the job that started it.
        /// </summary>
        private class AutomationStatus
        {
            public ScanStatus ScansStatus { get; } = new ScanStatus();

            public class ScanStatus
            {
                public bool GalronexApproveDone { get; set; }
            }

            public void UpdateStatus()
            {
                var window = Application.Current?.MainWindow as MainWindow;
                var folder = Path.Combine(Path.GetTempPath(), "AViewer", Convert.ToString(window?.caseid ?? -1));
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "automation.status"), JsonConvert.SerializeObject(ScansStatus));
            }
        }
    }

    public enum ViewerType { Upper, Lower }

    public enum MessageTypes { APPROVED }

    /// <summary>
    /// The message that closes an approved case on the BigData API.
    /// </summary>
    public class CaseApprovedMessage
    {
        public DateTime CloseInfoTimestamp { get; set; }
    }

    /// <summary>
    /// The approval log of a case: one line per approved arch, in the case folder.
    /// </summary>
    public class ApprovalMessages
    {
        private readonly string _file;

        public ApprovalMessages(int caseId)
        {
            var folder = Path.Combine(Path.GetTempPath(), "AViewer", caseId.ToString());
            Directory.CreateDirectory(folder);
            _file = Path.Combine(folder, "approvals.log");
        }

        public void WriteLine(MessageTypes type, object order, string arch)
        {
            File.AppendAllText(_file, $"{DateTime.UtcNow:o} {type} {JsonConvert.SerializeObject(order)} {arch}{Environment.NewLine}");
        }

        /// <summary>
        /// The distinct approvals in the log (who or what was approved, and for which arch).
        /// </summary>
        public int Approvals()
        {
            return File.Exists(_file)
                ? File.ReadAllLines(_file).Select(l => l.Split(new[] { ' ' }, 3))
                    .Where(p => p.Length == 3 && p[1] == nameof(MessageTypes.APPROVED)).Select(p => p[2]).Distinct().Count()
                : 0;
        }
    }

    internal static class HttpClientJsonExtensions
    {
        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient client, string requestUri, T value)
        {
            return client.PostAsync(requestUri, new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json"));
        }
    }
}

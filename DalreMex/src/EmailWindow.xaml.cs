/*
 * Collects a recipient email and name, checks both, and puts a JSON message on an Azure storage
 * queue, then closes. The message holds the case number, those two values and the logo details.
 * Error labels appear when a check fails and hide again as soon as the matching text box changes.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using DalreMex.Tools;
using Newtonsoft.Json;
using GarroTor;
using TorviLio;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;

namespace DalreMex
{
    public partial class EmailWindow
    {
        public int CaseNumber { get; set; }

        public string LogoFilePath { get; set; }
        public string PatientName { get; set; }
        public string LogoFileName { get; set; }


        public EmailWindow()
        {
            InitializeComponent();

            NameTb.Text = PatientName;
        }

        /// <summary>
        /// The email is checked before the name, so only the first failing check shows its label.
        /// The queue is created if it is missing before the message is added, and a null
        /// LogoFilePath is sent as an empty string.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!IsValidEmailAddress(EmailTb.Text))
            {
                ErrorMsgLb.Visibility = Visibility.Visible;
                return;
            }
            if (string.IsNullOrEmpty(NameTb.Text))
            {
                NameErrorLb.Visibility = Visibility.Visible;
                return;
            }

            var storageAccount = CloudStorageAccount.Parse(Tools.Tools.GalronexStorageConnectionString);

            var queueClient = storageAccount.CreateCloudQueueClient();

            var queueName = Properties.Settings.Default.QueueName;
            var queue = queueClient.GetQueueReference(queueName);
            queue.CreateIfNotExists();
            var msg = new CloudQueueMessage(JsonConvert.SerializeObject(new QueueData
            {
                CaseNumber = CaseNumber,
                PatientEmail = EmailTb.Text,
                PatientName = NameTb.Text,
                LogoFilePath = LogoFilePath ?? string.Empty,
                LogoFileName = LogoFileName
            }));
            queue.AddMessage(msg);
            Close();
        }

        /// <summary>
        /// MailAddress throws on null, empty or malformed input, which yields false. Input with a
        /// display name before an address in angle brackets parses, but its Address differs from
        /// the input, so it is rejected as well.
        /// </summary>
        public static bool IsValidEmailAddress(string emailAddress)
        {
            var isValid = false;
            try
            {
                var address = new MailAddress(emailAddress);
                isValid = address.Address == emailAddress;
            }
            catch
            {
                // ignored
            }
            return isValid;
        }

        private void EmailTb_TextChanged(object sender, TextChangedEventArgs e)
        {
            ErrorMsgLb.Visibility = Visibility.Hidden;
        }

        private void NameTb_TextChanged(object sender, TextChangedEventArgs e)
        {
            NameErrorLb.Visibility = Visibility.Hidden;
        }
    }
}

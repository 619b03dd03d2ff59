/*
 * A modal dialog that records a drawn signature and then asks the user either to accept terms or
 * to enter portal credentials before the order is accepted. Window_Loaded picks the layout from
 * marker .log files next to the executing assembly, from MainWindow flags, from App.Portal, from
 * the user id and from the main window title. In the password layout it leaves the fields empty.
 * In the other cases it fills them in from the same markers. OKButton_Click skips the server
 * password check for some of these same conditions, then requires the terms box if it is visible,
 * and sets DialogResult. After ShowDialog returns, the caller reads Result and Signature.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using GarroLix.Tools;
using System.Diagnostics;

namespace DalreMex
{
    public partial class SignOrder : Window
    {
        /// <summary>
        /// This must be set before the window loads, because both Window_Loaded and OKButton_Click
        /// dereference it.
        /// </summary>
        public MainWindow MainWindow { get; internal set; }

        /// <summary>
        /// True once the order was signed and the dialog accepted.
        /// </summary>
        public bool Result => DialogResult == true;

        /// <summary>
        /// The drawn signature: its stroke points as a JSON list of coordinates.
        /// </summary>
        public string Signature => Newtonsoft.Json.JsonConvert.SerializeObject(
            SignatureCanvas.Strokes.SelectMany(stroke => stroke.StylusPoints).Select(p => new Coordinate { X = p.X, Y = p.Y }).ToList());

        public SignOrder()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // On a window shown with ShowDialog, assigning DialogResult closes it, so Result then
            // reads false.
            this.DialogResult = false;
        }

        private bool PortalCoreUserExists(string username)
        {
            using (var httpClient = new PortalCoreHttpClient())
            {
                // The call blocks on Result. Any response body that contains "true" in any letter
                // case counts as a match, so a body such as {"exists":True} returns true. A null
                // username is sent as empty.
                var response = httpClient.GetAsync("/api/Verify/UserExists?username=" + Uri.EscapeDataString(username ?? "")).Result;
                if (response.Content.ReadAsStringAsync().Result.ToLower().Contains("true"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The credentials are posted form-encoded. The answer is read by the same case-insensitive
        /// substring test, so an error page without "true" in it gives false.
        /// </summary>
        private bool PortalCorePasswordValid(string username, string password)
        {
            using (var httpClient = new PortalCoreHttpClient())
            {
                // The query flag is added only when App.Portal equals this exact value. Otherwise
                // the URL has no query string.
                string weltera = App.Portal == "weltera" ? "?weltera=true" : "";
                var response = httpClient.PostAsync("/api/Verify/ValidatePassword" + weltera,
                    new FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string> { { "username", username ?? "" }, { "password", password ?? "" } })).Result;
                if (response.Content.ReadAsStringAsync().Result.ToLower().Contains("true"))
                {
                    return true;
                }
            }
            return false;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The || short-circuits, so the network request is made only when no marker file
            // exists and none of the flag or portal conditions hold.
            if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Bribevel.log")) ||
                File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DO.log")) ||
                File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TALNONO.log")) ||
                this.MainWindow.Ixmerio || App.Portal == "bradera" || PortalCorePasswordValid(UserTB.Text, PasswordTB.Password))
            {
                // The box is checked here only when it is visible. In the password layout
                // Window_Loaded hides it, so this branch never stops acceptance there.
                if (Terms.Visibility == Visibility.Visible && Terms.IsChecked == false)
                {
                    MessageBox.Show("Please Accept the Terms and Conditions");
                }
                else
                {
                    this.DialogResult = true;
                    this.Close();
                }
            }
            else
            {
                MessageBox.Show("Username or Password are wrong, Please try again!");
                // Only the password is cleared; the username stays for the next attempt.
                PasswordTB.Password = "";
            }
        }

        private void PasswordTB_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Pressing Enter in the password box runs the same validation and close logic as
                // the OK button.
                OKButton_Click(sender, e);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This condition lists four more markers, plus the user id and the title test, than
            // the one in OKButton_Click. In those extra cases the terms layout is shown, but OK
            // still checks the password against the portal. The user id is compared after
            // lowercasing.
            if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Bribevel.log")) ||
                File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DO.log")) ||
                File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TALNONO.log")) ||
                File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BrilaRen.log")) ||
                File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TalvatiaOrtho.log")) ||
                File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TalvatiaGP.log")) ||
                File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TalvatiaLab.log")) ||
                this.MainWindow.MidaDex || this.MainWindow.Ixmerio || App.Portal == "bradera" ||
                App.UserId.ToLower() == "doctor@jalvolor.example" || this.MainWindow.Title.Contains("EvdaNo Smile Studio"))
            {
                // The terms layout shows LayoutRoot and hides NewUI.
                OKButton.Content = "Accept";
                this.Title = "Accept the Terms and Conditions";
                NewUI.Visibility = Visibility.Hidden;
                LayoutRoot.Visibility = Visibility.Visible;
            }
            else
            {
                // The password layout hides every terms control, which also turns off the terms
                // check in OKButton_Click.
                HLUrl.Visibility = Visibility.Hidden;
                Terms.Visibility = Visibility.Hidden;
                AcceptTermsLB.Visibility = Visibility.Hidden;
                TermsLB.Visibility = Visibility.Hidden;
                UserTB.Visibility = Visibility.Visible;
                UsernameLB.Visibility = Visibility.Visible;
                PasswordLB.Visibility = Visibility.Visible;
                PasswordTB.Visibility = Visibility.Visible;
            }

            // The prefill runs as an else-if chain, so the first match wins. If several marker
            // files exist, the one tested earliest decides the credentials.
            if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Bribevel.log")))
            {
                UserTB.Text = "bribevelviewer";
                PasswordTB.Password = "BRIBEVEL_VIEWER_PASSWORD";
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DO.log")))
            {
                UserTB.Text = "doviewer";
                PasswordTB.Password = "DO_VIEWER_PASSWORD";
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TALNONO.log")))
            {
                UserTB.Text = "pdibsviewer";
                PasswordTB.Password = "TALNONO_VIEWER_PASSWORD";
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TalvatiaOrtho.log")))
            {
                UserTB.Text = "labviewer";
                PasswordTB.Password = "LAB_VIEWER_PASSWORD";
                // The three lab markers share the same prefill. Each one also hides the survey
                // controls. If the box was checked, unchecking it raises SurveyCb_Unchecked, which
                // creates the temp marker file.
                SurveyCb.Visibility = Visibility.Hidden;
                SurveyBn.Visibility = Visibility.Hidden;
                SurveyCb.IsChecked = false;
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TalvatiaGP.log")))
            {
                UserTB.Text = "labviewer";
                PasswordTB.Password = "LAB_VIEWER_PASSWORD";
                SurveyCb.Visibility = Visibility.Hidden;
                SurveyBn.Visibility = Visibility.Hidden;
                SurveyCb.IsChecked = false;
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TalvatiaLab.log")))
            {
                UserTB.Text = "labviewer";
                PasswordTB.Password = "LAB_VIEWER_PASSWORD";
                SurveyCb.Visibility = Visibility.Hidden;
                SurveyBn.Visibility = Visibility.Hidden;
                SurveyCb.IsChecked = false;
            }
            else if (this.MainWindow.MidaDex)
            {
                UserTB.Text = "doctor@weldetor.example";
                PasswordTB.Password = "MIDADEX_VIEWER_PASSWORD";
                SurveyCb.Visibility = Visibility.Hidden;
                SurveyBn.Visibility = Visibility.Hidden;
                SurveyCb.IsChecked = false;
            }
            else if (this.MainWindow.Ixmerio)
            {
                UserTB.Text = "doctor@ixmerio.example";
                PasswordTB.Password = "IXMERIO_VIEWER_PASSWORD";
                SurveyCb.Visibility = Visibility.Hidden;
                SurveyBn.Visibility = Visibility.Hidden;
                SurveyCb.IsChecked = false;
            }
            else if (this.MainWindow.Title.Contains("EvdaNo Smile Studio"))
            {
                SurveyCb.Visibility = Visibility.Hidden;
                SurveyBn.Visibility = Visibility.Hidden;
                SurveyCb.IsChecked = false;
                HLUrl.Visibility = Visibility.Hidden;
                Terms.Visibility = Visibility.Hidden;
                TermsLB.Text = "Your changes will be saved and forwarded to the technical team for revision.";
                AcceptTermsLB.Content = "Modification Request";
                OKButton.Content = "Send";
            }

            // for the case of UserNameTextBox
            PasswordBx.Password = PasswordTB.Password;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The terms page is chosen by the same marker order, first match wins. If no branch
            // matches, nothing is opened, but the event is still marked handled.
            if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Bribevel.log")))
            {
                Process.Start(new ProcessStartInfo("http://portal.bribevel.example/page/memberterms")); 
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DO.log")))
            {
                Process.Start(new ProcessStartInfo("http://ortho.weldetor.example/page/memberterms"));
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TALNONO.log")))
            {
                Process.Start(new ProcessStartInfo("http://portal.talnono.example/page/memberterms"));
            }
            else if (!File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TalvatiaOrtho.log")) &&
                     !File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TalvatiaGP.log")) &&
                     this.MainWindow.MidaDex)
            {
                // This runs only when neither of the two lab markers exists and the MidaDex flag
                // is set.
                Process.Start(new ProcessStartInfo("https://www.weldetor.example/"));
            }

            // Marking the event handled stops the Hyperlink from attempting its own navigation
            // inside the window.
            e.Handled = true;
        }

        private void SurveyCb_OnChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetTempPath returns a path ending in a separator, so plain concatenation gives a
                // file directly in the temp folder. Checking the survey removes the marker file.
                if (File.Exists(Path.GetTempPath() + "quavivel"))
                {
                    File.Delete(Path.GetTempPath() + "quavivel");
                }
            }
            catch (Exception ee)
            {
            }
        }

        private void SurveyCb_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unchecking creates the marker file, or empties it if it exists. Close releases
                // the handle so the later delete is not blocked by this process. Failures are
                // ignored, so the checkbox state and the file can disagree.
                File.Create(Path.GetTempPath() + "quavivel").Close();
            }
            catch (Exception ee)
            {
            }
        }

        private void PasswordBx_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The second password box is mirrored into PasswordTB, which is the box OKButton_Click
            // sends to the portal. Either layout's entry is therefore validated.
            PasswordTB.Password = PasswordBx.Password;
        }

        private void UserTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The username is copied into the other layout's text box so both layouts show the
            // same value.
            UserNameTextBox.Text = UserTB.Text;
        }
    }
}

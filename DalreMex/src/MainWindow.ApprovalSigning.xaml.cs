/*
 * Handles the doctor's approval of a case through a signing dialog, plus posting a revision
 * record, clearing aligners and exporting aligners as STL files. Both approve handlers open
 * SignOrder modally under a grayed overlay. When the dialog closes with a positive result, they
 * queue work on the dispatcher that stores the signature and password, saves the revision, and
 * writes signature.bin both locally and to cloud storage. The work then either approves the case
 * or records an approval message. State is shared through App (UserId, Signature, CaseInfo),
 * MainViewModel (save paths, appointments, viewer type) and AutomaticProces, which suppresses
 * message boxes and leads into the merge step. The export walks the section slider ticks and
 * writes one STL file per arch for each qualifying section.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using DalreMex.ALB;
using GalronexDatabaseModule;
using GalronexDataModel;
using GarroLix;
using GarroLix.Models;
using GarroLix.Tools;
using IxteVik.DataModel;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using DalreMex.Extensions;
using DalreMex.Models;
using FontAwesome.WPF;
using GalronexBusinessClasses.ArchformClasses;
using DalreMex.Figures;
using System.Runtime.Serialization.Formatters.Binary;
using DalreMex.Modeling;
using GalronexWCFHost.Services;
using System.Windows.Media.Animation;
using IxteVikwareNS;
using DalreMex.Boxes;
using DigitalRune.Mathematics;
using DigitalRune.Geometry;
using DigitalRune.Geometry.Meshes;
using DalreMex.UserControls;
using System.Windows.Forms;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using MenuItem = System.Windows.Controls.MenuItem;
using Mindscape.Raygun4Net;
using TorviLio.Classes;
using DalreMex.UserControls.Extensions.Models;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the signing dialog; all approval work runs only after the dialog closes with a
        /// positive result. The method has no await, so the task it returns is already complete
        /// when ShowDialog returns.
        /// </summary>
        public async Task Button_approve_Click_8(object sender, EventArgs e)
        {
            // The user field shows the logged-in id and is disabled, so the signer cannot change
            // it.
            SignOrder so = new SignOrder
            {
                UserTB = { Text = App.UserId, IsEnabled = false },
                MainWindow = this
            };
            // The survey box is pre-checked unless a marker file named noarcadsurvey exists in the
            // user's temp folder.
            if (!File.Exists(Path.GetTempPath() + "noarcadsurvey"))
                so.SurveyCb.IsChecked = true;

            // The work is queued with BeginInvoke rather than run inside Closed, so it executes
            // after the Closed handler has returned.
            so.Closed += (s, args) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                   {
                       // Only a Result of false stops here; in that case nothing is saved,
                       // uploaded or sent.
                       if (so.Result == false)
                       {
                           return;
                       }
                       // The dialog's signature is a JSON array of coordinates; it becomes the
                       // shared App.Signature, which is binary-serialized below.
                       App.Signature = JsonConvert.DeserializeObject<List<Coordinate>>(so.Signature.ToString());
                       _signPassword = so.PasswordTB.Password;

                       // Automatic cases skip the approve manager and count as fully approved.
                       var allapproved = App.CaseInfo.IsAutomatic ? true : ApprovePanel1.SendToApproveManager();
                       var o = new { Order_id = MainViewModel.ModelStatus.Order };
                       var chosenTreatmentPlan = o.Order_id;

                       GarroTor.GalronexApiHttpClient client = new GarroTor.GalronexApiHttpClient(DalreMex.Properties.Settings.Default.GalronexApiBaseAddress);

                       // allApproved turns the approval result into the decision to close the
                       // case; the same call is repeated when passing its value to ApproveCase.
                       bool close = allApproved(allapproved);
                       if (close)
                       {
                           MainViewModel.GalronexDoctorClosedTheCase = true;
                           var msg = new CaseApprovedMessage { CloseInfoTimestamp = DateTime.Now.ToUniversalTime() };
                           // The POST is not awaited, so its result and any failure are not
                           // observed here and the flow continues at once.
                           client.PostAsJsonAsync(DalreMex.Properties.Settings.Default.GalronexApiBaseAddress + "cases/" + caseid + "/approve", msg);
                       }

                       // Builds SaveRevPath\Caseid\RevNumber, creating each level only when it is
                       // missing; for example, SaveRevPath C:\rev, Caseid 12 and RevNumber 3 lead
                       // to C:\rev\12\3\signature.bin.
                       if (Directory.Exists(MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid) == false)
                           Directory.CreateDirectory(MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid); //cloud\arcaddata\personal\1

                       if (Directory.Exists(MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid + @"\" + RevNumber) == false)
                           Directory.CreateDirectory(MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid + @"\" + RevNumber); //cloud\arcaddata\personal\1\1

                       // Runs the advanced save before the signature file is written.
                       Button_SaveAdvanced_Click_10(null, null);
                       var signature = MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid + @"\" + RevNumber + @"\signature.bin";
                       using (var stream = new MemoryStream())
                       {
                           // The signature is serialized once and the same bytes are used twice,
                           // so the local file and the uploaded blob hold identical content.
                           new BinaryFormatter().Serialize(stream, App.Signature);
                           File.WriteAllBytes(signature, stream.ToArray());
                           // Removing the directory part plus its backslash leaves just
                           // "signature.bin" as the blob name, stored under the case id.
                           Cloud.UploadFromByteArray(stream.ToArray(), Caseid.ToString(), signature.Replace(Path.GetDirectoryName(signature) + @"\", ""), "application/octet-stream");
                       }
                       // Either condition approves; the appointment follows the arch being viewed,
                       // so only that arch's aligners are passed on.
                       if (close || allapproved)
                       {
                           var apt = MainViewModel.ViewerType == ViewerType.Upper ? MainViewModel.UpperAppointment : MainViewModel.LowerAppointment;
                           ApproveCase(o.Order_id, apt.Aligners, chosenTreatmentPlan, allApproved(allapproved));
                           SendEmailToApprove();
                       }
                       else
                       {
                           // In automatic mode the notice is skipped, so no modal box blocks the
                           // run.
                           if (!AutomaticProces)
                               System.Windows.MessageBox.Show(this, "Not all technician approved. Cannot send this part of the case.", "Not all approved", MessageBoxButton.OK, MessageBoxImage.Information);
                       }
                       // Automatic runs record that the approval step finished, push the status,
                       // and continue to the merge step as if its window had closed.
                       if (AutomaticProces)
                       {
                           _automatic.ScansStatus.GalronexApproveDone = true;
                           _automatic.UpdateStatus();
                           MergeUpperAndLowerCasesWindow_Closed(this, null);
                       }
                   }));

            };
            // The overlay covers the main window only while the modal dialog is open; ShowDialog
            // blocks until the dialog closes.
            GrayedOutBorder.Visibility = Visibility.Visible;
            so.ShowDialog();
            GrayedOutBorder.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Variant that requires revision comments and, per viewed arch, either approves the case
        /// or only logs an approval message.
        /// </summary>
        public async void Button_approve_Click_9(object sender, EventArgs e)
        {
            // Length greater than 1 means at least two characters; a single character is refused
            // like an empty box.
            if (ApprovePanel1.RevisionCommentsTb.Text.Length > 1)
            {

                // The try covers building and showing the dialog; failures are logged to _logger
                // and not shown to the user.
                try
                {
                    SignOrder so = new SignOrder();
                    so.UserTB.Text = App.UserId;
                    so.UserTB.IsEnabled = false;
                    so.MainWindow = this;

                    so.Closed += (s, args) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                       {
                           if (so.Result == false)
                           {
                               return;
                           }
                           App.Signature = JsonConvert.DeserializeObject<List<Coordinate>>(so.Signature.ToString());
                           _signPassword = so.PasswordTB.Password;

                           var allapproved = App.CaseInfo.IsAutomatic ? true : ApprovePanel1.SendToApproveManager();
                           var o = new { Order_id = MainViewModel.ModelStatus.Order };
                           // Approval messages are written against caseid when the treatment plan
                           // is not approved.
                           var other = new ApprovalMessages(caseid);

                           GarroTor.GalronexApiHttpClient client = new GarroTor.GalronexApiHttpClient(DalreMex.Properties.Settings.Default.GalronexApiBaseAddress);

                           // ExecuteSave runs first, then the folder creation, the advanced save
                           // and the signature write, as in the other approval flow.
                           ExecuteSave();

                           if (Directory.Exists(MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid) == false)
                               Directory.CreateDirectory(MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid); //cloud\arcaddata\personal\1

                           if (Directory.Exists(MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid + @"\" + RevNumber) == false)
                               Directory.CreateDirectory(MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid + @"\" + RevNumber); //cloud\arcaddata\personal\1\1

                           Button_SaveAdvanced_Click_10(null, null);
                           var signature = MainViewModel.saveInfo.SaveRevPath + @"\" + Caseid + @"\" + RevNumber + @"\signature.bin";
                           using (var stream = new MemoryStream())
                           {
                               new BinaryFormatter().Serialize(stream, App.Signature);
                               File.WriteAllBytes(signature, stream.ToArray());
                               Cloud.UploadFromByteArray(stream.ToArray(), Caseid.ToString(), signature.Replace(Path.GetDirectoryName(signature) + @"\", ""), "application/octet-stream");
                           }

                           // The upper and lower branches match except for the appointment used
                           // and the arch label written to the message log.
                           if (MainViewModel.ViewerType == ViewerType.Upper)
                           {
                               // IsChecked is nullable; Convert.ToBoolean turns null into false,
                               // so only a checked box closes the case.
                               if (Convert.ToBoolean(ApprovesCB.IsChecked))
                               {
                                   MainViewModel.GalronexDoctorClosedTheCase = true;
                                   var msg = new CaseApprovedMessage { CloseInfoTimestamp = DateTime.Now.ToUniversalTime() };
                                   client.PostAsJsonAsync(DalreMex.Properties.Settings.Default.GalronexApiBaseAddress + "cases/" + Caseid + "/approve", msg);
                               }

                               // With the treatment plan approved, the arch's aligners are
                               // approved and the case is marked aligned; otherwise only an
                               // APPROVED message carrying the order id is recorded.
                               if (App.CaseInfo.TreatmentPlanApprove == true)
                               {
                                   var apt = MainViewModel.UpperAppointment;
                                   ApproveCase(o.Order_id, apt.Aligners, o.Order_id, true);
                                   App.CaseInfo.IsAligned = true;
                                   SendEmailToApprove();


                               }
                               else
                               {
                                   other.WriteLine(MessageTypes.APPROVED, o, "upper");
                               }
                           }
                           else
                           {
                               if (Convert.ToBoolean(ApprovesCB.IsChecked))
                               {
                                   MainViewModel.GalronexDoctorClosedTheCase = true;
                                   var msg = new CaseApprovedMessage { CloseInfoTimestamp = DateTime.Now.ToUniversalTime() };
                                   client.PostAsJsonAsync(DalreMex.Properties.Settings.Default.GalronexApiBaseAddress + "cases/" + Caseid + "/approve", msg);
                               }
                               if (App.CaseInfo.TreatmentPlanApprove == true)
                               {
                                   var apt = MainViewModel.LowerAppointment;
                                   ApproveCase(o.Order_id, apt.Aligners, o.Order_id, true);
                                   App.CaseInfo.IsAligned = true;
                                   SendEmailToApprove();
                               }

                               else
                                   other.WriteLine(MessageTypes.APPROVED, o, "lower");
                           }
                           // Automatic runs go straight to the merge step, without the status
                           // update the other flow performs.
                           if (AutomaticProces)
                               MergeUpperAndLowerCasesWindow_Closed(this, null);

                       }));

                    };
                    GrayedOutBorder.Visibility = Visibility.Visible;
                    so.ShowDialog();
                    GrayedOutBorder.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    _logger.LogException("MainWindow => Button_approve_Click_9", ex);
                }

            }
            else
            {
                // The prompt is suppressed in automatic mode, so an automatic run with no comments
                // ends silently.
                if (!AutomaticProces)
                    System.Windows.MessageBox.Show("Please enter some revision comments");
            }
        }

        /// <summary>
        /// Posts a revision record for this case to the big-data endpoint and reports the outcome.
        /// </summary>
        private async void Button_Click_10(object sender, EventArgs e)
        {
            using (GarroTor.GalronexApiHttpClient client = new GarroTor.GalronexApiHttpClient(DalreMex.Properties.Settings.Default.GalronexApiBaseAddress))
            {
                // The record is keyed by the case id in the CloudRevisions table.
                var revisionpacket = new DynamicObject<string>() { tablename = "CloudRevisions", uniqueid = caseid.ToString(), data = "" };
                // Encoding.Unicode sends the JSON body as UTF-16 and adds a utf-16 charset to the
                // content type.
                var strcontents = new StringContent(JsonConvert.SerializeObject(revisionpacket), Encoding.Unicode, "application/json");
                try
                {
                    var response = client.PostAsync("/api/BigData/DynamicBigData", strcontents);
                    var result = await response;
                    // EnsureSuccessStatusCode throws on a non-2xx status, so the success message
                    // appears only after the server accepts the post.
                    result.EnsureSuccessStatusCode();

                    if (!AutomaticProces)
                        System.Windows.Forms.MessageBox.Show("Finished Saving");

                }
                catch (Exception ex)
                {
                    // Errors are shown even in automatic mode, unlike the success message.
                    _logger.LogException("MainWindow => Button_Click_10", ex);
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Resets the aligner flag and empties the aligner list of each tooth visual, leaving the
        /// teeth themselves in place.
        /// </summary>
        private async void ClearAligners()
        {
            Aligner = false;
            foreach (ToothGalronexVisual3D visual in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
            {
                visual.Aligners.Clear();
            }
        }

        /// <summary>
        /// Writes one STL file per arch for every slider section whose aligner moves (and always
        /// for section 0), each flipped onto a flat surface.
        /// </summary>
        private async void AlignerExportFunc()
        {
            // Tags and edit mode stay on during the export and are reset at the end; a cancelled
            // folder dialog returns before that reset.
            ShowTags = true;
            string folder_aligner = string.Empty;
            this.edit_mode = true;

            // Without an exporter the user picks the folder; with one, a fixed temp folder per
            // case is used and BaseAllSections is turned on.
            if (_alignExporter == null)
            {
                FolderBrowserDialog dialog = new FolderBrowserDialog();
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                folder_aligner = dialog.SelectedPath;
            }
            else
            {
                // For example, caseid 12 gives %TEMP%\AViewer\12\AlignExport.
                folder_aligner = Path.Combine(Path.GetTempPath(), "AViewer", $"{caseid}", "AlignExport");
                if (!Directory.Exists(folder_aligner))
                    Directory.CreateDirectory(folder_aligner);
                BaseAllSections = true;
            }
            // IPR display is disabled and the view is refreshed before the print aligners are
            // built.
            ViewPort1.DisableIPR = true;
            MainViewModel.Update(false);

            control.ShowBaseCb.IsChecked = true;
            // The base is shown and awaited before the aligners are fetched for the sections.
            await control.ShowBase();
            var AllAligners = MainViewModel.GetAlignersForSections();
            StlExporter Exporter = new StlExporter();
            bool sectionNumberSetUpper = false, sectionNumberSetLower = false;

            // Each tick is cast to int and used as the section key into the upper and lower
            // aligner dictionaries.
            foreach (var item in SectionsSlider.Ticks.ToList())
            {
                Arches arch = Arches.Upper;

                if (AllAligners.UpperArch.ContainsKey((int)item))
                {
                    // A section is exported when its speed is above zero, and section 0 always is;
                    // for example, ticks 0, 1 and 2 with speeds 0, 0 and 3 export sections 0 and
                    // 2.
                    if (AllAligners.UpperArch[(int)item].Speed > 0 || (int)item == 0)
                    {

                        var upperAlignerPrint = MainViewModel.GetPrintAligner(arch, item, false);
                        if (!sectionNumberSetUpper)
                        {
                            // The flip point is the bounding-box center of the first exported
                            // upper aligner and is kept for later sections, so all of them flip
                            // about that same point.
                            _flipByPointUpper = HelixToolkit.Wpf.Visual3DHelper.FindBounds((Visual3D)upperAlignerPrint, Transform3D.Identity).GetCenter();
                            sectionNumberSetUpper = true;
                        }
                        FlipModelToFlatSurface(upperAlignerPrint, arch);
                        // First throws if no tooth visual exists for this arch; the number comes
                        // from MainViewModel.ModelStatus.Section rather than from the loop's tick.
                        var bgnumber = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ParentTheModel.Arch == arch).GetAlignerNumber(MainViewModel.ModelStatus.Section, false);
                        // File.Create overwrites any existing file of the same name.
                        using (var stream = File.Create(Path.Combine(folder_aligner, "Upper_Aligner_" + bgnumber + ".stl")))
                        {
                            Exporter.Export(upperAlignerPrint, stream);
                        }
                    }
                }
                // The lower arch repeats the upper steps with its own flip point, flag and file
                // prefix.
                arch = Arches.Lower;
                if (AllAligners.LowerArch.ContainsKey((int)item))
                {
                    if (AllAligners.LowerArch[(int)item].Speed > 0 || (int)item == 0)
                    {

                        var lowerAlignerPrint = MainViewModel.GetPrintAligner(arch, item, false);

                        if (!sectionNumberSetLower)
                        {
                            _flipByPointLower = HelixToolkit.Wpf.Visual3DHelper.FindBounds((Visual3D)lowerAlignerPrint, Transform3D.Identity).GetCenter();
                            sectionNumberSetLower = true;
                        }
                        FlipModelToFlatSurface(lowerAlignerPrint, arch);
                        var bgnumber = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ParentTheModel.Arch == arch).GetAlignerNumber(MainViewModel.ModelStatus.Section, false);
                        using (var stream = File.Create(Path.Combine(folder_aligner, "Lower_Aligner_" + bgnumber + ".stl")))
                        {
                            Exporter.Export(lowerAlignerPrint, stream);
                        }
                    }
                }
            }
            // In automatic mode there is no message, the folder is not opened, and IPR stays
            // disabled after the export.
            if (!AutomaticProces)
            {
                System.Windows.MessageBox.Show("Finished Exporting");
                // Process.Start on a folder path opens the export folder through the shell.
                Process.Start(folder_aligner);
                ViewPort1.DisableIPR = false;
                MainViewModel.Update(false);
            }
            ShowTags = false;
            this.edit_mode = false;
        }
    }
}

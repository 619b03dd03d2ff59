/*
 * Runs the window's optional automation jobs and handles the save actions started from the UI: the
 * ALB file, CBCT models, setup revisions, tooth-axis data and wires. CaseAlignersTasks checks each
 * automation object in a fixed order: video, aligner export, still images, gum calculator, then
 * 3Shape import. The gum and import paths remove the lock file and may end the process.
 * EditModeToggle_OnClick gets a name and setup type from a NewSetupWindow dialog and passes them
 * to SaveRevision, which updates MainViewModel.CloudRevisions and CurrentSetup before saving.
 * SaveToothAxis records every tooth in the scene as a setup under a new setup name and posts it as
 * JSON keyed by caseid.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using System.Windows.Media.Animation;
using System.Drawing;
using DalreMex.Aligners;
using DalreMex.Modeling;
using Newtonsoft.Json;
using System.Threading;
using DalreMex.Extensions;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Mindscape.Raygun4Net;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using GalronexParsers;
using System.Windows.Controls.Primitives;
using GarroTor;
using TorviLio;
using System.Net.Http;
using System.Windows.Documents;
using DalreMex.OrthoPlanRest;
using DalreMex.OrthoPlanRest;
using DalreMex.Forms;
using DalreMex.Tools;
using System.ComponentModel;
using System.Diagnostics;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using HelixToolkit.Wpf;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using DalreMex.Alignment;
using RP.Math.Vector3;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using DalreMex.Interfaces;
using Microsoft.Win32.SafeHandles;
using Microsoft.Threading.Tasks;
using System.Windows.Threading;

namespace DalreMex
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Returns whether the gum calculator uploaded its files. An upload failure is only logged,
        /// not thrown. Any exception is logged and then the process is killed.
        /// </summary>
        private async Task<bool> ProcessGumCalculator()
        {
            try
            {
                bool filesUploaded = await _gumCalculator.Process();
                if (!filesUploaded)
                {
                    _logger.Log("GumCalculator Process failed.", LoggingLevel.ERROR, false);
                }
                else
                {
                    _logger.Log("GumCalculator Has finished uploading files to Cloud", LoggingLevel.INFO, false);
                }

                // The lock file is removed on both success and failure, and before any Kill, so it
                // is not left in place when the process ends.
                RemoveLockFile();

                if (_gumCalculator.CloseWhenFinished)
                {
                    _logger.Log("Gum Calculation Finished. Closing Application.", LoggingLevel.INFO, false);
                    // Kill ends the process at once with no normal window shutdown, so the return
                    // below is not reached on this path.
                    Process.GetCurrentProcess().Kill();
                }
                return filesUploaded;
            }
            catch (Exception ex)
            {
                _logger.LogException("MainWindow => ProcessGumCalculator", ex);
                Process.GetCurrentProcess().Kill();
            }
            return false;
        }

        /// <summary>
        /// Each automation object is optional and is handled only when it is non-null. The order
        /// matters, because still images block until they finish and the 3Shape step can end the
        /// process.
        /// </summary>
        private async Task CaseAlignersTasks()
        {
            _logger.Log("Checking for any Automation object", LoggingLevel.INFO, false);


            if (VideoExporter != null)
            {
                GenerateVideo();
            }

            if (_alignExporter != null)
            {
                try
                {
                    // The exception is written to the console and rethrown, so for this call the
                    // still image, gum and 3Shape steps do not run.
                    ExportCaseAligners();
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.Message);
                    throw;
                }

            }

            if (_stillImages != null)
            {
                // Wait blocks the calling thread until all still images are processed, so the gum
                // calculator cannot start before them.
                _stillImages.ProcessAsync().Wait();
            }

            if (_gumCalculator != null)
            {
                // The returned task is not awaited, so control moves on to the 3Shape check as
                // soon as the gum calculator first yields.
                ProcessGumCalculator();
            }

            if (_threeShapeImport != null)
            {
                //Let the app refresh
                for (int i = 0; i < 10; i++)
                {
                    // Ten rounds of DoEvents plus a 100 ms sleep give about one second for pending
                    // UI messages to be processed before the import starts.
                    DalreMex.Tools.Tools.DoEvents();
                    Thread.Sleep(100);
                }

                await _threeShapeImport.Process();
                RemoveLockFile();
                if (_threeShapeImport.CloseWhenFinished)
                {
                    _logger.Log("3Shape Import Finished. Closing Application.", LoggingLevel.INFO, false);
                    Process.GetCurrentProcess().Kill();
                }
                return;
            }
        }

        internal async void SaveAlb_OnClick(object sender, RoutedEventArgs e)
        {
            // Non-empty revision text is tried as a new case id before the ALB save.
            if (ApprovePanel1.RevisionCommentsTb.Text.Length > 0)
            {
                // Revision comments are no case number: TryParse keeps them from throwing outside the
                // try below. Empty text leaves caseid at its previous value.
                caseid = Int32.TryParse(ApprovePanel1.RevisionCommentsTb.Text, out var typedCaseId) ? typedCaseId : caseid;
            }

            try
            {

                // The handler is async void, so failures must be caught here; they are logged and
                // their message is shown to the user.
                await MainViewModel.SaveAlbFile();
            }
            catch (Exception ex)
            {
                _logger.LogException("MainWindow => SaveAlb_OnClick", ex);
                MessageBox.Show(ex.Message);
            }
        }

        private async void SaveCBCTModels()
        {
            // The fine-tuning flag is set before the save starts, so it is already true while
            // SaveCBCTModels runs.
            _cbctFineTunning = true;
            await MainViewModel.SaveCBCTModels();
        }
        private void SaveCbct_Click(object sender, RoutedEventArgs e)
        {
            SaveCBCTModels();
        }
        private async void EditModeToggle_OnClick(object sender, RoutedEventArgs e)
        {

            var currentSetup = MainViewModel.CurrentSetup;
            // This name is computed before the dialog opens and is used by SaveRevision only when
            // the dialog reports a new setup.
            var newSetupName = MainViewModel.GetNewSetupName2("-1");
            NewSetupWindow nSw = new NewSetupWindow();
            var revision = MainViewModel.CloudRevisions[currentSetup];

            // The dialog starts with the revision's alias, or the raw setup name when there is no
            // alias.
            nSw.NewSetupNameTb.Text = (revision.Alias ?? currentSetup);

            nSw.CurrentSetupName = nSw.NewSetupNameTb.Text;
            // Users with a role other than Doctor may choose between prep and regular setup,
            // preselected from the current revision. Doctors and users with no role instead go
            // through the ownership check below.
            if (App.UserRole != null && App.UserRole != "Doctor")
            {
                nSw.SetupSetupPrepSP.Visibility = Visibility.Visible;
                if (revision.IsSetupPrep)
                {
                    nSw.IsSetupPrep.IsChecked = true;
                }
                else
                {
                    nSw.IsSetup.IsChecked = true;
                }
            }
            else
            {
                if (App.UserId != revision.UserName)
                {
                    // A revision saved by another user cannot be edited in place; the user can
                    // only save a new revision with the proposed name.
                    nSw.EditCurrentSetupBn.IsEnabled = false;
                    // The next number is one above the highest non-prep revision, so revisions 1
                    // and 2 give 3. With no non-prep revision it is 1.
                    var revisionNumber = MainViewModel
                        .CloudRevisions.Where(p => p.Value.IsSetupPrep == false).Select(p => p.Value.RevisionNumber).DefaultIfEmpty(0).Max() +
                                         1;
                    var setupName = MainViewModel
                                .CloudRevisions[currentSetup].Alias ?? currentSetup;


                    if (setupName.Contains("(") && setupName.Contains(")"))
                    {
                        // A name such as "Revision 2 (Upper Setup)" splits into "Revision 2 ",
                        // "Upper Setup" and "", so index 1 yields "Upper Setup". The new name then
                        // becomes "Revision 3 (Upper Setup)" instead of nesting parentheses.
                        setupName = setupName.Split(new char[] { '(', ')' })[1];
                    }

                    nSw.NewSetupNameTb.Text = $"Revision {revisionNumber} ({setupName})";
                    nSw.RevisionNumber = revisionNumber;
                }
            }


            // On cancel the toggle is unchecked again, so edit mode does not stay on without a
            // saved revision.
            if (nSw.ShowDialog() == true)
            {
                await SaveRevision(currentSetup, newSetupName, nSw.NewSetupNameTb.Text, nSw.NewSetup,
                    nSw.IsSetupPrep.IsChecked.Value, nSw.RevisionNumber);
            }
            else
            {
                EditModeToggle.IsChecked = false;
            }
            
        }

        /// <summary>
        /// A new setup gets a fresh revision with its name, alias, UTC dates and number. An
        /// existing setup only has its alias replaced.
        /// </summary>
        internal async Task SaveRevision(string originalSetupName, string newSetupName, string alias,
            bool isNewSetup = false, bool isInternal = false, int revisionNumber = 0)
        {
            CloudRevision theRevision = null;
            if (isNewSetup)
            {
                theRevision = MainViewModel.GetCurrentRevision(newSetupName, true);
                theRevision.SetupName = newSetupName;
                theRevision.Alias = alias;
                theRevision.SavedDate = DateTime.UtcNow;
                theRevision.UpdatedDate = DateTime.UtcNow;
                theRevision.RevisionNumber = revisionNumber;
            }
            else
            {
                theRevision = MainViewModel.GetCurrentRevision(originalSetupName, true);
                theRevision.Alias = alias;
            }

            // The revision is stored under its own SetupName, which for an existing setup is
            // whatever name that revision already holds.
            MainViewModel.CloudRevisions[theRevision.SetupName] = theRevision;
            MainViewModel.CurrentSetup = theRevision.SetupName;
            // The prep flag is applied in both branches, so renaming an existing setup can also
            // switch its type.
            theRevision.IsSetupPrep = isInternal;
            
            // The revisions UI is refreshed before the save, so it shows the new current setup
            // even while SaveRevisions is still running.
            MainViewModel.UpdateRevisionsUI(theRevision.SetupName);
            await MainViewModel.SaveRevisions(true);
        }

        private async Task<bool> SaveToothAxis(bool forceSave, bool includeSetups, bool showSuccessMessage)
        {
            MainViewModel.DownloadingStatus = "Saving Revisions...";
            StatusTb.Text = MainViewModel.DownloadingStatus;
            // Sleeping on a pool thread frees the UI thread for about 500 ms, so the status text
            // can render before the heavier work starts.
            await TaskEx.Run(() => Thread.Sleep(500));
            // The version slider is moved to its last tick and its mouse-up handler is run as if
            // the user released it there.
            VersionSlider.Value = VersionSlider.Ticks.Last();
            SectionsSlider_PreviewMouseUp(null, null);

            var cloudRepository = new GalronexApiHttpClient(DalreMex.Properties.Settings.Default.GalronexApiBaseAddress);
           
                // The payload is addressed to the "ToothAxis" table, with the case id as its
                // unique id.
                DynamicObject<List<ToothAxisData>> DUD = new DynamicObject<List<ToothAxisData>>
                {
                    tablename = "ToothAxis",
                    uniqueid = caseid.ToString(),
                    data = new List<ToothAxisData>(),
                };
                var newSetupName = MainViewModel.GetNewSetupName();
                var allVisuals = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.AxisToothVisual != null); //Do not send items which has not been added to the scene
                foreach (var item in allVisuals)
                {
                    #region previous setups management
                    // If PreviousSetups is not a Dictionary<string, Setup>, an empty one is used
                    // instead. Any earlier setups held in another form are then not carried over.
                    var previousSetups =
                        item.PreviousSetups as Dictionary<string, Setup> ?? new Dictionary<string, Setup>();

                    // The indexer overwrites any entry with the same setup name, so saving twice
                    // under one name keeps only the later snapshot.
                    previousSetups[newSetupName] = new Setup
                    {
                        ToothRevision = Transform3DHelper.CombineTransform(item.PostTreatmentTransform, item.LastRevision).Value,
                        BracketRevision = item.MyBracket?.LastRevision.Value,
                        Aligners = item.Aligners.ToDictionary(alig => alig.Key, alig => new AlignerSetup
                        {
                            Aligner = alig.Value.Transformation.Value,
                            Speed = alig.Value.Speed,
                        }),
                        UserName = App.UserId,
                        SavedDate = DateTime.UtcNow,
                        WireInfo = item.MyBracket?.FixedToWire == true
                            ? new WireInfo() { NearestWirePoint = item.MyBracket.WireIndex }
                            : null,
                        Attachments = MainViewModel.VsiList
                            .OfType<AttachmentVsiVisual>().Where(p => Equals(p.MyTooth, item))
                            .Select(p => new AttachmentModel
                            {
                                File = p.File,
                                Transform = p.PreTreatmentTransform3D.Value,

                            }).ToList(),
                        Pontic = item.IsPontic
                    };
                    #endregion

                    // TotalPoints counts every mesh position, while DistinctPoints counts unique
                    // ones. For example, three positions with one repeated give 3 and 2.
                    ToothAxisData axis = new ToothAxisData
                    {
                        Arch = item.ParentTheModel.Arch.ToString(),
                        ToothId = item.ToothId,
                        ToothIdIndex = item.ToothIdIndex,
                        TotalPoints = item.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count,
                        DistinctPoints = item.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Distinct().Count(),
                        Transformation = item.AxisToothVisual.OriginalTransform3D.Value,
                        ToothCenter = item.NotTransformedCenter,
                        SetupList = includeSetups ? previousSetups : item.PreviousSetups,
                        Extracted = item.Extracted
                    };
                    DUD.data.Add(axis);

                    // The dictionary with the new setup is stored on the tooth whether or not it
                    // was uploaded, so the snapshot is kept in memory either way.
                    item.PreviousSetups = previousSetups;
                    

                }
                // A second pass finds each axis entry's tooth again and adds bracket data only for
                // teeth that have a bracket.
                foreach (var item in DUD.data)
                {
                    //Add references for brackets
                    var toothVisual = MainViewModel.GetToothByGeometry(item);
                    if (toothVisual != null && toothVisual.MyBracket != null)
                    {
                        item.Bracket = new BracketData
                        {
                            Quadrant = toothVisual.ForcedBracketQuadrant,
                            BracketCenter = toothVisual.MyBracket.OriginalCenter,
                            Removed = toothVisual.MyBracket.Removed,
                            Torque = toothVisual.MyBracket.Torque
                        };
                    }
                }

                // Tooth numbering mode is switched off before the upload starts.
                ViewPort1.ToothNumberingMode.IsChecked = false;

                // Encoding.Unicode sends the JSON as UTF-16, and the content type header carries
                // that charset.
                HttpContent theContent = new StringContent(JsonConvert.SerializeObject(DUD), Encoding.Unicode,
                    "application/json");
                try
                {
                    var response = await cloudRepository.PostAsync("/api/BigData/DynamicBigData", theContent);
                    try
                    {
                        // A non-success status throws here; the message is then logged and shown,
                        // and false is returned.
                        response.EnsureSuccessStatusCode();
                        if (showSuccessMessage)
                        {
                            System.Windows.Forms.MessageBox.Show("Finished Saving");
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException("MainWindow => SaveToothAxis", ex);
                        System.Windows.Forms.MessageBox.Show(ex.Message);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // This outer handler covers failures of the POST itself, such as connection
                    // errors, and also returns false.
                    _logger.LogException("MainWindow => SaveToothAxis", e);
                    System.Windows.Forms.MessageBox.Show(e.Message);
                    return false;
                }

        }

        private async void EditModeToggle2_OnClick(object sender, RoutedEventArgs e)
        {


            // The toggle saves the tooth axis with the new setup included and shows a success
            // message.
            await SaveToothAxis(false, true, true);
        }

        private async void SaveWires_OnClick(object sender, RoutedEventArgs e)
        {
            // Wire data is saved with both flags set to true.
            await MainViewModel.SaveWireData(true, true);
        }
    }
}

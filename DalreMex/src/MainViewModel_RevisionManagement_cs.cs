/*
 * Loads one saved cloud setup into the 3D scene. It looks up the revision by setup name and sets
 * the approve and revision tab visibility. It then moves to section 0 and hands each stored item
 * revision to the visual it matches, routing wires and smile bars by fixed keys. Pontics are
 * rebuilt from their owning teeth, old penetration data is cleared where needed, and stored strip
 * entries are replayed. It then updates the version labels and notes, fetches missing bracket and
 * marker points, chooses the final section, and recomputes indicators, timers and aligners.
 */
using GarroLix;
using GarroLix.Tools;
using DalreMex.Aligners;
using DalreMex.Controls;
using DalreMex.MeshSplitter;
using DalreMex.Modeling;
using DalreMex.NoteService;
using HelixToolkit.Wpf;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Reads CloudRevisions[setupName] many times, so setupName must be a valid key there. The
        /// chosen section, the tab visibility and the aligner list all depend on the order of the
        /// steps below.
        /// </summary>
        public void LoadCloudRevisionForSetup(string setupName, bool reloadBars = true)
        {
            // The alias, when set, replaces the key for both display and the approval comparison;
            // for example, key "S3" with alias "Final" shows "Selected Version: Final".
            var setupNameOriginal = CloudRevisions[setupName].Alias ?? setupName;

            // Tab visibility is changed only when ApproveOnly is set; otherwise both tabs keep
            // their current state.
            if (!string.IsNullOrEmpty(App.ApproveOnly))
            {
                // The setup-name comparison ignores case because both sides are lowered before
                // comparing.
                if (setupNameOriginal.ToLower() == App.ApproveOnly.ToLower() && mainWindow._canBeApprovecd && !App.Portal.ToLower().Contains("bloom"))
                {
                    if (!App.UserId.ToLower().Contains("jalvolor"))
                        mainWindow.RevisionTabButton.Visibility = Visibility.Visible;
                    if (!mainWindow.Title.Contains("EvdaNo Smile Studio"))
                        mainWindow.ApproveTabButton.Visibility = Visibility.Visible;
                }
                else
                {
                    mainWindow.RevisionTabButton.Visibility = Visibility.Collapsed;
                    mainWindow.ApproveTabButton.Visibility = Visibility.Collapsed;
                }
            }

            mainWindow.SelectedVersionTb.Content = "Selected Version: " + setupNameOriginal;
            // Item revisions are applied while the scene sits at section 0, and the earlier
            // section is restored after the notes are shown.
            var currentSection = ModelStatus.Section;
            if (currentSection != 0)
                MoveTo(0);
            CurrentSetup = setupName;
            CloudStrippers = new List<StripperData>();
            foreach (CloudItemRevision item in CloudRevisions[setupName].CloudItemRevisions)
            {
                // Matching is tried in order: first by ObjectId, then by geometry id when UniqueId
                // is set, and only then by the fixed keys below.
                ICloudSaveable objToRefresh = AllVisuals.OfType<ICloudSaveable>().FirstOrDefault(p => p.ObjectId == item.ObjectID);
                if (objToRefresh != null)
                {
                    objToRefresh.LoadCloudRevision(item.Revision, item.ObjectID);
                }
                else if (item.UniqueId != null)
                {
                    var tooth = AllVisuals.OfType<ICloudSaveable>().FirstOrDefault(p => p.GetGeometryId() == item.UniqueId);
                    if (tooth != null)
                    {
                        tooth.LoadCloudRevision(item.Revision, item.ObjectID);
                    }
                }
                else
                {
                    switch (item.ObjectID)
                    {
                        case "WireLower":
                            LoadWireFromCloud(item.Revision, Arches.Lower);
                            // Nothing follows the switch inside the loop, so continue here acts
                            // the same as break.
                            continue;
                        case "WireUpper":
                            LoadWireFromCloud(item.Revision, Arches.Upper);
                            continue;
                        case "LowerBestSmileBar":
                            LoadLowerBestSmileBarFromCloud(item.Revision, Arches.Lower);
                            continue;
                        case "UpperBestSmileBar":
                            LoadUpperBestSmileBarFromCloud(item.Revision, Arches.Upper);
                            continue;
                        default:
                            {
                                try
                                {
                                    // The revision may already be a typed object; otherwise its
                                    // text form is parsed as JSON. Any exception is swallowed, so
                                    // one unreadable item does not stop the remaining items from
                                    // loading.
                                    var cloudToothRevision = item.Revision as CloudToothRevision ?? JsonConvert.DeserializeObject<CloudToothRevision>(item.Revision.ToString());

                                    if (cloudToothRevision != null)
                                    {
                                        var tooth = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ToothId == cloudToothRevision.ToothId);

                                        tooth?.LoadCloudRevision(item.Revision);
                                    }
                                }
                                catch (Exception)
                                {
                                }

                                break;
                            }
                    }
                }
            }

            // Pontics are built in a second pass so that their owning teeth have already received
            // their revisions.
            foreach (var itm in CloudRevisions[setupName].CloudItemRevisions.Where(p => p.ObjectID == "Pontic"))
            {
                CloudPonticRevisionData cloudPonticRevisionData = itm.Revision as CloudPonticRevisionData ?? JsonConvert.DeserializeObject<CloudPonticRevisionData>(itm.Revision.ToString());
                // First throws if no tooth has the ObjectId stored in MyTooth.
                var ponticVsiVisual = AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ObjectId == cloudPonticRevisionData.MyTooth).First().CreatePontic(false);
                // new Guid throws when UniqueId is null or is not in a GUID format.
                ponticVsiVisual.Id = new Guid(itm.UniqueId);
                // Tooth needs no change, so ChangeShape is only called for other shapes.
                if (cloudPonticRevisionData.Shape != PonticShape.Tooth)
                    ponticVsiVisual.ChangeShape(cloudPonticRevisionData.Shape);
                // The static flag, stage range and print flag are copied straight from the stored
                // pontic data.
                ponticVsiVisual.IsStatic = cloudPonticRevisionData.IsStatic;
                ponticVsiVisual.IsSelected = false;
                ponticVsiVisual.StartStage = cloudPonticRevisionData.StartStage;
                ponticVsiVisual.EndStage = cloudPonticRevisionData.EndStage;
                ponticVsiVisual.IsPrintOnly = cloudPonticRevisionData.PrintOnly;
            }
            var crAlignersTransformations = AllVisuals.OfType<ToothGalronexVisual3D>().First().Aligners.Keys;
            List<string> penetrationProblem = new List<string>();
            // IDB cases skip the penetration reset entirely.
            if (CloudRevisions[setupName].CaseType != "IDB")
            {
                // This is a plain text match on the serialized revision, so it only fires when
                // that exact character sequence, including the space before the bracket, appears.
                if (CloudRevisions[setupName].CloudItemRevisions.Any(p => p.Revision.ToString().Contains("\"PenetrationData\": [")))
                {
                    mainWindow.IPROldWarning.Visibility = Visibility.Visible;
                    foreach (var item in AllVisuals.OfType<ToothGalronexVisual3D>())
                    {

                        // Clears per-tooth IPR overrides and the mesial indicator's text, arrow
                        // and children, so stale values from the older data are not drawn.
                        item.PenetrationData.Clear();
                        item.OverridenIpr = null;
                        item.OverridenIprStartAt = null;
                        if (item.MesialPenetrationIndicator != null)
                        {
                            item.MesialPenetrationIndicator.Text = null;
                            item.MesialPenetrationIndicator.Arrow = null;
                            item.MesialPenetrationIndicator.Children.Clear();
                        }
                    }
                    // IsChecked is nullable, and the cast throws if it is null. Invoking the click
                    // handler reruns the collision display against the cleared data.
                    if ((bool)mainWindow.ShowCollisionsButton.IsChecked)
                    {
                        mainWindow.ShowCollisionsButton_Click(mainWindow.ShowCollisionsButton, null);
                    }

                    if (App.Portal.Contains("evdano") && App.UserId == "doctor@clinic.example" && App.UserRole == "Doctor")
                    {
                        mainWindow.ShowCollisionsButton.Visibility = Visibility.Collapsed;
                    }
                }
            }

            if (penetrationProblem.Count > 0)
            {
                MessageBox.Show(penetrationProblem.EnumerateToString());
            }
            // The bracket buttons are only ever shown here; non-IDB cases leave them unchanged.
            if (CloudRevisions[setupName].CaseType == "IDB")
            {
                mainWindow.LoadBracketSTLBn.Visibility = Visibility.Visible;
                mainWindow.ExportBracketAlbBn.Visibility = Visibility.Visible;
            }

            // Each strip entry is applied at its own section, so MoveTo must run before
            // AddStripper. Exceptions from stripping are swallowed, leaving that stripper in
            // place.
            foreach (StripperData item in CloudStrippers)
            {
                MoveTo(item.Section);
                var tooth1 = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ObjectId == item.Tooth1);
                var tooth2 = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ObjectId == item.Tooth2);
                // AddStripper may return null, and such entries are skipped.
                var stripper = AddStripper(tooth1, tooth2, item.Center);
                if (stripper != null)
                {
                    stripper.Visual3D.Transform = new MatrixTransform3D(item.Transformation);
                    stripper.ChangeBoxSize(item.Size);
                    try
                    {
                        StripTeeth(stripper, item.Size, false);
                        FinishStripping();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // The saved date is converted to local time before it is shown.
            mainWindow.SelectedVersionTB.Text = $"Setup: {CloudRevisions[setupName].SetupName}\n" + $"User: {CloudRevisions[setupName].UserName}\n"
                        + $"Date: {CloudRevisions[setupName].SavedDate.ToLocalTime()}";
            mainWindow.ShowRevisionNotes(CloudRevisions[setupName].Notes);

            if (currentSection != 0)
                MoveTo(currentSection);

            // ToList takes a snapshot, so the loop does not enumerate AllVisuals directly while
            // points download.
            foreach (BracketGalronexVisual3D bracket in AllVisuals.OfType<BracketGalronexVisual3D>().ToList().Where(p => p.BracketPoints == null))
            {
                bracket.DownloadBracketPoints();
            }

            // Same pattern as above, applied to attachments in AllVisuals2.
            foreach (AttachmentVsiVisual acc in AllVisuals2.OfType<AttachmentVsiVisual>().ToList().Where(p => p.BracketPoints == null))
            {
                acc.DownloadMarkerPoints();
            }
            // The comparison with true also covers a nullable value that is null.
            if (mainWindow.Aligner == true)
            {
                ReOrganizeSections();
            }
            // The final section is either the pre-treatment state or the highest slider tick; Max
            // throws if the slider has no ticks.
            if (mainWindow._portalConfig.PreTreatmentDisplay)
                MoveTo(0);
            else
                MoveTo((int)mainWindow.SectionsSlider.Ticks.Max());
            mainWindow.UpdatePlayButtons();
            // Indicators and timers are rebuilt only after the final section is chosen.
            BuildToothPenetrationIndicator();
            RestartTimers();

            // The aligner list is derived last, after any section reorganisation above.
            Aligners = GetAlignersForSections();
        }
    }
}

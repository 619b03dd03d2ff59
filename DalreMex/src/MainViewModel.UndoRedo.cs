/*
 * Keeps undo and redo over a linked list of modeling revisions and runs several aligner, delay,
 * timer and tooth-movement operations on the shared MainViewModel state. Undo and Redo move the
 * Active flag one node along ModelingRevisions. They copy that node's cloud revision into
 * CloudRevisions, load its setup locally, and send the serialized dictionary to MainModelManager.
 * They then rebuild base visuals only when the set of extracted teeth differs, and always refresh
 * base visuals and gums. The other methods edit aligners, delay steps and tooth movements through
 * AllVisuals and mainWindow, then restore the current Section and refresh the views.
 */
using DalreMex.Aligners;
using DalreMex.Helpers;
using DalreMex.Lib;
using DalreMex.Modeling;
using DalreMex.Modifications;
using DalreMex.Peripherals;
using DalreMex.PortalExport;
using DalreMex.Visualization;
using GarroTor;
using GarroTor.Analytics;
using GarroTor.Portals;
using GarroLix;
using GarroLix.DataModel;
using GarroLix.PartialDataModel;
using GarroLix.Tools;
using TorviLio.Modeling.Aligner;
using g3;
using HelixToolkit.Wpf;
using Ionic.Zip;
using Microsoft.Win32;
using Mindscape.Raygun4Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StlVisualizer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using FileIO = System.IO.File;
using DalreMex.Editors;
using GarroTor.ToothDictionery;
using DalreMex.Table_of_movements;
using GarroTor.Extensions;
using Accord.Video.FFMPEG;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        #region Public Properites

        #region Modifications related fields

        /// <summary>
        /// Removes every setup aligner with a key above 0, taking the keys from the first tooth
        /// visual and applying each to every tooth. For each tooth, the removed aligner briefly
        /// takes the previous setup's transformation while later non-setup aligners get speed 0.
        /// Its own transformation is then restored and CleanEmptyAligners is called. At the end the
        /// view moves to the highest aligner key.
        /// </summary>
        public void RemoveMiddleAligners()
        {
            var toothVisual = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault();
            if (toothVisual == null)
                return;

            // ToList fixes the set of keys to remove before any aligner is cleaned, so the loop
            // does not depend on the collection as it changes.
            foreach (var alignerToRemove in toothVisual.Aligners.Where(p => p.IsSetup && p.Key > 0).ToList())
            {
                foreach (var tooth in AllVisuals.OfType<ToothGalronexVisual3D>())
                {
                    // The cloned transformation is needed because the next steps overwrite it with
                    // the previous setup's value. It is written back before CleanEmptyAligners
                    // runs.
                    var transformBackup = tooth.Aligners[alignerToRemove.Key].Transformation.Clone();

                    var currAligner = tooth.Aligners[alignerToRemove.Key];
                    // Finds the nearest lower-keyed setup aligner. With setups at keys 0, 5 and
                    // 10, removing key 10 gives key 5.
                    var prevAligner = tooth.Aligners.Where(p => p.Key < currAligner.Key && p.IsSetup).OrderByDescending(p => p.Key).FirstOrDefault();
                    // A tooth with no earlier setup aligner is left as it is for this key.
                    if (prevAligner != null)
                    {
                        currAligner.Transformation = prevAligner.Transformation.Clone();
                        // Every non-setup aligner keyed after the previous setup gets speed 0,
                        // including aligners past the one being removed.
                        foreach (var nextAligner in tooth.Aligners.Where(p => p.Key > prevAligner.Key && !p.IsSetup))
                        {
                            nextAligner.Speed = 0;
                        }
                        tooth.Aligners[alignerToRemove.Key].Transformation = transformBackup;

                        CleanEmptyAligners(prevAligner, alignerToRemove);
                    }
                }
            }

            MoveTo(toothVisual.Aligners.Keys.Max());
        }

        #endregion

        #endregion

        #region Modeling Tooth Options
     
        /// <summary>
        /// Undo and Redo each take the first node whose Active flag is set; First throws
        /// InvalidOperationException when no node is active.
        /// </summary>
        public LinkedList<UndoCloudRevision> ModelingRevisions
        {
            get;
            set;
        }




        public bool IsPenetrationActive
        {
            get;
            set;
        }

        public MaterialGroup ToothRedMaterial
        {
            get;
            private set;
        }

  

        public MaterialGroup ToothHoverRedMaterial
        {
            get;
            private set;
        }


        public MaterialGroup ToothOrangeMaterial
        {
            get;
            private set;
        }
              

        public MaterialGroup ToothYellowMaterial
        {
            get;
            private set;
        }
 

        public MaterialGroup ToothHoverOrangeMaterial
        {
            get;
            private set;
        }
   

        public MaterialGroup ToothHoverYellowMaterial
        {
            get;
            private set;
        }
     

        #endregion

        public IDictionary<string, Bracket> AttachmentPoints
        {
            get;
            set;
        }

        public IDictionary<string, Model3DGroup> AttachmentGeometry
        {
            get;
            set;
        }

        public CancellationToken PenetrationCancellationToken
        {
            get;
            set;
        }
        /// <summary>
        /// RestartTimers cancels this source and replaces it, then copies the new source's token
        /// into PenetrationCancellationToken so the two stay paired.
        /// </summary>
        public CancellationTokenSource PenetrationCancellationTokenSource
        {
            get;
            set;
        }

        public AlignerSectionKeys Aligners
        {
            get;
            set;
        }

        internal RotationCenterOptions TableOfMovementsRotationCenter
        {
            get;
            set;
        }

        public TeethMeasurementVisuals MeasurementVisuals
        {
            get;
            set;
        }

 

        public bool RootChanged
        {
            get;
            set;
        }

        public bool UpdateGumPointsToCloud
        {
            get;
            set;
        }

        public bool CollapsedControlPoints
        {
            get;
            set;
        }
        #region Undo/Redo

        internal void Undo()
        {
            // Find searches the list from its head for the active revision, and the node gives
            // access to its neighbours.
            var currRevision = ModelingRevisions.Where(p => p.Active).First();
            var currRevNode = ModelingRevisions.Find(currRevision);
            var prevRevNode = currRevNode.Previous;
            // Extracted tooth ids are captured before loading so they can be compared with the ids
            // after the older revision is loaded.
            var currTeethList = AllVisuals.OfType<ToothGalronexVisual3D>().Where(t => t.Extracted).Select(t => t.ToothId).ToList();

            // At the oldest revision the previous node falls back to the current one, so undo
            // reloads the same revision instead of failing.
            if (prevRevNode == null)
                prevRevNode = currRevNode;

            // Deactivate first, then activate: when both nodes are the same, the revision ends up
            // active.
            currRevision.Active = false;
            prevRevNode.Value.Active = true;
            
            // ToList copies the bar visuals before each is disposed.
            foreach (var item in AllVisuals2.OfType<SmileBarVsiVisual>().ToList())
            {
                item.Dispose();
            }
            CleanLoadedCloudRevision();
            // The revision's stored cloud data replaces the entry for its setup name before that
            // setup is loaded locally.
            CloudRevisions[prevRevNode.Value.CloudRevision.SetupName] = prevRevNode.Value.CloudRevision;
            LoadCloudRevisionForSetup(prevRevNode.Value.CloudRevision.SetupName);
            var prevTeethList = AllVisuals.OfType<ToothGalronexVisual3D>().Where(t => t.Extracted).Select(t => t.ToothId).ToList();
            // The whole CloudRevisions dictionary is serialized to JSON and handed to
            // MainModelManager, which then loads the same setup so both sides match.
            var serializedCloudRevision = JsonConvert.SerializeObject(CloudRevisions);
            MainModelManager.UpdateCloudRevisions(serializedCloudRevision);
            MainModelManager.LoadCloudRevisionForSetup(prevRevNode.Value.CloudRevision.SetupName);
            // The sequencing step recorded on the revision being left is undone.
            if (currRevNode.Value.SeqMode != SeqMode.none)
            {
                mainWindow.undoSequencingProtocol(currRevNode.Value.SeqMode);
            }
            something_change = true;
            // Sorting makes the comparison ignore order, so a full rebuild happens only when the
            // extracted teeth differ. For example, [21, 12] against [12] differs, while [21, 12]
            // against [12, 21] does not.
            currTeethList.Sort();
            prevTeethList.Sort();
            if (!currTeethList.SequenceEqual(prevTeethList))
                UpdateBaseVisualsAndData(true);
            // Base visuals and gums are refreshed whether or not the rebuild ran; ClearGums drops
            // the last gum refresh data first.
            RefreshBaseVisuals();
            ClearGums();
            RefreshGum();
            mainWindow.Actual_update_bar_tableofmovements();
        }

        /// <summary>
        /// Returns false and leaves the state unchanged when there is no newer revision.
        /// </summary>
        internal bool Redo()
        {
            // Same lookup as Undo, from the active revision to its linked-list node.
            var currRevision = ModelingRevisions.Where(p => p.Active).First();
            var currRevNode = ModelingRevisions.Find(currRevision);
            var nextRevNode = currRevNode.Next;
            var currTeethList = AllVisuals.OfType<ToothGalronexVisual3D>().Where(t => t.Extracted).Select(t => t.ToothId).ToList();

            // The sequencing step recorded on the revision being entered is redone, as Undo undoes
            // the one on the revision being left.
            if (nextRevNode != null && nextRevNode.Value.SeqMode != SeqMode.none)
            {
                mainWindow.redoSequencingProtocol(nextRevNode.Value.SeqMode);
            }
            if (nextRevNode == null)
                return false;
            else
            {
                currRevision.Active = false;
                nextRevNode.Value.Active = true;
            }
            // Loading follows the same order as Undo: store the cloud revision, load locally,
            // serialize, then load in MainModelManager.
            CleanLoadedCloudRevision();
            CloudRevisions[nextRevNode.Value.CloudRevision.SetupName] = nextRevNode.Value.CloudRevision;
            LoadCloudRevisionForSetup(nextRevNode.Value.CloudRevision.SetupName);
            var serializedCloudRevision = JsonConvert.SerializeObject(CloudRevisions);
            MainModelManager.UpdateCloudRevisions(serializedCloudRevision);
            

            MainModelManager.LoadCloudRevisionForSetup(nextRevNode.Value.CloudRevision.SetupName);
            // Despite its name, this list holds the extracted teeth after the newer revision is
            // loaded.
            var prevTeethList = AllVisuals.OfType<ToothGalronexVisual3D>().Where(t => t.Extracted).Select(t => t.ToothId).ToList();
            something_change = true;
            currTeethList.Sort();
            prevTeethList.Sort();
            if (!currTeethList.SequenceEqual(prevTeethList))
                UpdateBaseVisualsAndData(true);
            RefreshBaseVisuals();
            ClearGums();
            RefreshGum();

            // Returns true only when another revision lies beyond the one just activated, so the
            // caller knows whether a further redo is possible.
            return nextRevNode.Next != null;
        }

        #endregion

        /// <summary>
        /// Builds one bar mesh for each SmileBarVsiVisual on the arch using the Lower or Upper
        /// requirement computation. It returns the last mesh through bm and as a visual with that
        /// bar's transform. With no such bar, an empty ModelVisual3D is returned and bm is not
        /// changed.
        /// </summary>
        public Visual3D GetBar(Arches arch, string alignerIndex, double length, ref DMesh3 bm)
        {
            ModelVisual3D outModel = new ModelVisual3D();
            var visualsToAttachBarTo = AllVisuals2.Where(p => p.Arch == arch).ToList();
              
            // The connector argument is 0 when the portal fixture is DigitalmachineSQF, otherwise
            // 1.
            var vsiConnector = mainWindow._portalConfig.Fixture != PortalFixture.DigitalmachineSQF;
            int i = 0;
            foreach (var bar in visualsToAttachBarTo.Where(p => p is SmileBarVsiVisual))
            {

                Model3D content;
                if (arch == Arches.Lower)
                {
                    ComputeLowerGebissRequirementBase(i, alignerIndex, false, vsiConnector ? 1 : 0, length);
                    bm = this.LowerBarRequirement;
                    content = CreateContent(this.LowerBarRequirement);
                }
                else
                {
                    ComputeUpperGebissRequirementBase(i, alignerIndex, false, vsiConnector ? 1 : 0, length);
                    bm = this.UpperBarRequirement;
                    content = CreateContent(this.UpperBarRequirement);
                }
                outModel = new ModelVisual3D
                {
                    Content = content,
                    Transform = bar.Transform
                };
            }
            return outModel;
        }

        /// <summary>
        /// Recomputes the support base once per visual on the arch, whatever its type, and returns
        /// the mesh from the last pass. With no visuals on the arch it returns the new empty mesh.
        /// </summary>
        public DMesh3 GetSupportBar(Arches arch, string alignerIndex, double length = 0)
        {

            ModelVisual3D outModel = new ModelVisual3D();
            DMesh3 bm = new DMesh3(true);
            var visualsToAttachBarTo = AllVisuals2.Where(p => p.Arch == (arch)).ToList().ToList();
            foreach (var bar in visualsToAttachBarTo)
            {
                bm = ComputeSupportBase(false, arch, alignerIndex, length);
                var content = CreateContent(bm);
                outModel = new ModelVisual3D
                {
                    Content = content,
                    Transform = bar.Transform
                };
            }
            return bm;
        }

        /// <summary>
        /// Drops each base visual's last gum refresh data; with the flag set it also drops the
        /// stored gum transformations. It then marks the model as changed.
        /// </summary>
        internal void ClearGums(bool withPreviousCalcultions = false)
        {
            foreach (var visual in AllVisuals.OfType<BaseGalronexVisual3D>())
            {
                visual.GumLastRefreshDatas.Clear();
                if (withPreviousCalcultions)
                    visual.GumDataTransformations.Clear();
            }
            something_change = true;
        }

        /// <summary>
        /// Expects a name with an underscore, such as "delay_3", and parses the part after the
        /// first underscore as the delay number, here 3. A null tooth or a name without an
        /// underscore does nothing, and a non-integer part makes int.Parse throw FormatException.
        /// </summary>
        internal void UpdateDelayAlignersBar(ToothGalronexVisual3D tooth, string name, Grid delayGrid)
        {
            if (tooth != null)
            {
                var splt = name.Split('_');
                if (splt.Length > 1)
                {
                    var delayNumber = int.Parse(splt[1]);
                    tooth.UpdateDelayStep(delayGrid, delayNumber, false);
                    tooth.UpdateStatusDelayStep(delayGrid, delayNumber);
                    // Section is reset to 0 before SplitAligners re-splits this tooth's aligners.
                    tooth.MainViewModel.ModelStatus.Section = 0;
                    tooth.MainViewModel.SplitAligners(tooth);
                    tooth.MainViewModel.something2update = true;
                    if (tooth.MainWindow.BarTableOfMovementsBorder.Visibility == Visibility.Visible)
                    {
                        // The bar table is refreshed for the arch whose Upper button is the
                        // default, and only while the table is visible.
                        var arch = tooth.MainWindow.BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                        tooth.MainWindow.update_bar_tableofmovements(arch);
                    }
                    // Moves to the last slider tick.
                    MoveTo(((int)mainWindow.SectionsSlider.Ticks.Max()));
                    tooth.MainWindow.UpdatePlayButtons();
                }
            }
        }

        /// <summary>
        /// Walks delay steps by AlignerStart and merges touching steps of the same setup. Steps 2–4
        /// and 4–7 of one setup become 2–7. Because the extended step stays as prevDelay, a further
        /// 7–9 step of that setup also merges, giving 2–9.
        /// </summary>
        internal void ReorganizeDelays(ToothGalronexVisual3D tooth)
        {
            var prevDelay = (DelayStep)null;
            var delaysToRemove = new List<DelayStep>();

            foreach (var currDelay in tooth.DelaySteps.OrderBy(p => p.AlignerStart))
            {
                if (prevDelay == null)
                {
                    prevDelay = currDelay;
                }
                else if (prevDelay.SetupNumber == currDelay.SetupNumber && prevDelay.AlignerEnd == currDelay.AlignerStart)
                {
                    prevDelay.AlignerEnd = currDelay.AlignerEnd;
                    delaysToRemove.Add(currDelay);
                }
                else if (currDelay.AlignerStart <= prevDelay.AlignerStart && currDelay.AlignerEnd >= prevDelay.AlignerEnd)
                {
                    delaysToRemove.Add(prevDelay);
                    prevDelay = currDelay;
                }
                else
                {
                    prevDelay = currDelay;
                }

            }

            // Removal waits until the loop ends because the ordered sequence is still being
            // enumerated inside it.
            foreach (var itemRemove in delaysToRemove)
            {
                tooth.DelaySteps.Remove(itemRemove);
            }


            // Rebuilds the list in start order after the removals.
            tooth.DelaySteps = tooth.DelaySteps.OrderBy(p => p.AlignerStart).ToList();
        }

        /// <summary>
        /// Does nothing until MainModelManager exists and reports all data computed. Otherwise it
        /// cancels the pending penetration work through the old token and creates a fresh source.
        /// </summary>
        internal void RestartTimers()
        {
            if (MainModelManager == null || !MainModelManager.AllDataComputed)
                return;
            PenetrationCancellationTokenSource.Cancel();
            PenetrationCancellationTokenSource = new CancellationTokenSource();
            PenetrationCancellationToken = PenetrationCancellationTokenSource.Token;
            // Stop followed by Start makes each timer count its full interval again from now, so
            // repeated calls keep postponing the ticks.
            GumTimer.Stop();
            GumTimer.Start();

            AutoSaveTimer.Stop();
            AutoSaveTimer.Start();

            PenetrationTimer.Stop();
            PenetrationTimer.Start();

            AlignerGenerationTimer.Stop();
            AlignerGenerationTimer.Start();

            AutoRepeatTimer.Stop();
            // The auto-repeat interval is reset to one second (days, hours, minutes, seconds)
            // before restarting.
            AutoRepeatTimer.Interval = new TimeSpan(0, 0, 0, 1);
            AutoRepeatTimer.Start();

            PenetrationLablesReset();

        }

        /// <summary>
        /// Puts "..." into the distal and mesial penetration spacing boxes.
        /// </summary>
        private void PenetrationLablesReset()
        {
            mainWindow.DistalPenetrationSpacingTb.Text = "...";
            mainWindow.MesialPenetrationSpacingTb.Text = "...";
        }

        /// <summary>
        /// Each active movement pairs its data with a "tooth-movement" key and a highlighted
        /// control. For "A-B", the movements are grouped under tooth A and B is the movement passed
        /// to MoveTooth. Each tooth is selected while its movements are applied, then deselected.
        /// Finally the highlights and the keyboard focus are cleared.
        /// </summary>
        internal void ApplyHighlights()
        {
            var allMovements = GetActiveToothMovements();

            DeselectAllVisuals();
            foreach (var tooth in allMovements.GroupBy(p => p.Item2.Split('-')[0]))
            {
                var toothVisual = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ToothId == tooth.Key);
                toothVisual.IsSelected = true;
                // The same-as-previous action is run with the tooth selected, before its movements
                // are applied.
                mainWindow.ReviseSetupControl.SameAsPreviousBn_OnClick(null, null);
                foreach (var movement in tooth)
                {
                    var currResult = GetToothMovementAmount(movement.Item1, movement.Item2.Split('-')[1]);
                    var dist = currResult.Item2;
                    // Angular movements, marked with a degree sign, are divided by 10 before
                    // MoveTooth, as in TransferToPrevious: a rotation step turns ten times the
                    // speed in degrees.
                    if (currResult.Item1.Contains("\u00B0"))
                        dist /= 10;
                    MoveTooth(tooth.Key, movement.Item2.Split('-')[1], dist, true);
                }
                toothVisual.IsSelected = false;
            }

            foreach (var movement in allMovements)
            {
                movement.Item3.Background = null;
            }

            Keyboard.ClearFocus();
        }

        private void DeselectAllVisuals()
        {
            mainWindow.ViewPort1.OnAllDeselected(null);
        }

        /// <summary>
        /// For each tooth with active movements, finds the previous setup aligner with a key above
        /// 0. If there is none, a setup is inserted first. Each movement is then moved by the
        /// current amount minus that setup's amount. For example, 2.5 against 1.0 moves 1.5, and
        /// 15° against 5° moves 10/10 = 1.
        /// </summary>
        internal void TransferToPrevious()
        {
            var allMovements = GetActiveToothMovements();
           

            DeselectAllVisuals();
            foreach (var tooth in allMovements.GroupBy(p => p.Item2.Split('-')[0]))
            {
                var toothVisual = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ToothId == tooth.Key);
                toothVisual.IsSelected = true;
                var currSection = toothVisual.MainViewModel.ModelStatus.Section;
                // The current aligner is captured before Section changes, so its key can restore
                // the section after the transfer.
                var currAligner = toothVisual.Aligners[toothVisual.MainViewModel.ModelStatus.Section];
                var toothPrevAligner = toothVisual.Aligners.OrderByDescending(p => p.Key).FirstOrDefault(p => p.Key > 0 && p.IsSetup && p.Key < currSection);
                ToothMovementData toothPrevMovements = new ToothMovementData();
                if (toothPrevAligner == null)
                {
                    InsertSetupBefore();
                    // After the insert, movements are read at whatever Section InsertSetupBefore
                    // and AddSection left.
                    toothPrevMovements = toothVisual.GetToothMovements(toothVisual.MainViewModel.ModelStatus.Section);
                   
                }
                else
                {
                    toothVisual.MainViewModel.ModelStatus.Section = toothPrevAligner.Key;
                    toothPrevMovements = toothVisual.GetToothMovements(toothPrevAligner.Key);
                }
                    
                foreach (var movement in tooth)
                {
                    var currResult = GetToothMovementAmount(movement.Item1, movement.Item2.Split('-')[1]);
                    var prevToothResult = GetToothMovementAmount(toothPrevMovements, movement.Item2.Split('-')[1]);
                    var dist = currResult.Item2 - prevToothResult.Item2;
                    if (currResult.Item1.Contains("\u00B0"))
                        dist = dist / 10;
                    MoveTooth(tooth.Key, movement.Item2.Split('-')[1], dist, true);
                }
                toothVisual.IsSelected = false;
                // Aligners are re-split for this tooth, Section returns to the original aligner,
                // and the table of movements is refreshed, once per tooth.
                ActualSplitAligners(toothVisual, false);
                toothVisual.MainViewModel.ModelStatus.Section = currAligner.Key;
               
                UpdateTableOfMovementsData();
            }
        }
        /// <summary>
        /// Uses the first tooth visual to find the nearest setup aligner before the current
        /// section. It moves Section there, then runs the add-section action so the new setup is
        /// added from that point.
        /// </summary>
        private void InsertSetupBefore()
        {
            var toothVisual = AllVisuals.OfType<ToothGalronexVisual3D>().First();
            var currentAligner = toothVisual.Aligners[toothVisual.MainViewModel.ModelStatus.Section];
            var prevAligner = toothVisual.Aligners.Where(p => p.IsSetup && p.Key < currentAligner.Key).OrderByDescending(p => p.Key).FirstOrDefault();
            toothVisual.MainViewModel.ModelStatus.Section = prevAligner.Key;
            mainWindow.AddSection_OnClick(null, null); 
        }
    }
  
}

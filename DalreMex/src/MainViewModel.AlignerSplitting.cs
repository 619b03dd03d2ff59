/*
 * Manages aligner staging and printing for the dental model: it toggles base and bracket controls,
 * turns pending strippers into indicators, lists IPR stages, splits a tooth's movement into
 * aligner sections and exports one arch at one section as a printable visual. Splitting is queued
 * in TeethToSplit by SplitAligners unless it runs at once through ActualSplitAligners. That method
 * walks each target setup, splits the tooth, then uses CleanEmptyAligners and
 * CloneAlignersDifferentThanLast across every tooth. Most methods read and change the shared
 * ModelStatus.Section, AllVisuals and main window controls, and finish by refreshing the view.
 */
using ArcadCore.Services;
using GarroTor;
using DalreMex.Extensions;
using HelixToolkit.Wpf;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using RP.Math.Vector3;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Pase de la pieza en particular. 
        /// McXX para superiores donde mXX es el número del tdiente
        /// MdXX para inferiores donde mXX es el número del diente
        /// B para las bases
        /// </summary>
        public string CurrentSetup { get; set; } = null;
        /// <summary>
        /// Holds no value until something outside this file assigns it, since the setter is
        /// internal.
        /// </summary>
        public ModelVisual3D UpperTagSTL { get; internal set; } = null;
        public Dictionary<int, AlignerDisplay> UpperAligners { get; set; }
        public Dictionary<int, AlignerDisplay> LowerAligners { get; set; }

        /// <summary>
        /// Gets the Material to Apply to the Teeth.
        /// </summary>
        private MaterialGroup _ToothMaterial;
        /// <summary>
        /// While no material has been set, each read builds and returns a new antique-white diffuse
        /// plus specular group, and that group is not stored in the backing field.
        /// </summary>
        public MaterialGroup ToothMaterial
        {
            set { _ToothMaterial = value; }
            get
            {
                if (_ToothMaterial != null) return _ToothMaterial;
                var materialGroup = new MaterialGroup();
                materialGroup.Children.Add(new DiffuseMaterial(System.Windows.Media.Brushes.AntiqueWhite));
                materialGroup.Children.Add(new SpecularMaterial(System.Windows.Media.Brushes.WhiteSmoke, 70));
                return materialGroup;
            }
        }

        private MaterialGroup _ToothHoverMaterial;
        /// <summary>
        /// Same fallback as ToothMaterial, but the diffuse part also has a white ambient color so a
        /// hovered tooth looks brighter.
        /// </summary>
        public MaterialGroup ToothHoverMaterial
        {
            set { _ToothHoverMaterial = value; }
            get
            {
                if (_ToothHoverMaterial != null) return _ToothHoverMaterial;
                var materialGroup = new MaterialGroup();
                materialGroup.Children.Add(new DiffuseMaterial(System.Windows.Media.Brushes.AntiqueWhite) { AmbientColor = System.Windows.Media.Colors.White });
                materialGroup.Children.Add(new SpecularMaterial(System.Windows.Media.Brushes.WhiteSmoke, 70));
                return materialGroup;
            }
        }

        public IDictionary<string, CloudRevision> CoreRevisions { get; private set; }

        public MaterialGroup ToothSelectedMaterial { get; set; }

        /// <summary>
        /// Each of these three flags takes its start value from the saved application settings when
        /// the view model is built; later changes here are not written back by this file.
        /// </summary>
        public bool ShowTrimLine { get; set; } = Properties.Settings.Default.ShowTrimLine;

        public bool ShowReferencePoints { get; set; } = Properties.Settings.Default.ShowRefPoints;

        public bool TrimLineSurface { get; set; } = Properties.Settings.Default.DisplayTrimLineHistory;
        #endregion


        #region ObbeMex
        #region UI_Related

        /// <summary>
        /// With bases loaded, the base checkbox is shown and checked and Update redraws the scene;
        /// without them it is hidden and unchecked and the model is reloaded through ModelSTL. Both
        /// branches check the upper and lower view boxes.
        /// </summary>
        public async System.Threading.Tasks.Task ShowBaseControls()
        {
            if (HasBases())
            {
                mainWindow.control.ShowBaseCb.Visibility = Visibility.Visible;
                mainWindow.control.ShowBaseCb.IsChecked = true;
                mainWindow.control.ViewUpperCb.IsChecked = true;
                mainWindow.control.ViewLowerCb.IsChecked = true;
                Update();
            }
            else
            {
                mainWindow.control.ShowBaseCb.Visibility = Visibility.Collapsed;
                mainWindow.control.ShowBaseCb.IsChecked = false;
                mainWindow.control.ViewUpperCb.IsChecked = true;
                mainWindow.control.ViewLowerCb.IsChecked = true;
                await ModelSTL();
            }
        }

        /// <summary>
        /// Update runs on both branches, so the bracket case refreshes twice.
        /// </summary>
        public void ShowBracketControls()
        {
            if (HasBrackets())
            {
                mainWindow.control.ShowBracketsCb.Visibility = Visibility.Visible;
                mainWindow.control.ShowBracketsCb.IsChecked = true;
                Update();
            }
            else
            {
                mainWindow.control.ShowBracketsCb.Visibility = Visibility.Collapsed;
                mainWindow.control.ShowBracketsCb.IsChecked = false;
            }
            Update();
        }

        private bool HasBases()
        {
            return AllVisuals.OfType<Modeling.BaseGalronexVisual3D>().Any();
        }

        private bool HasBrackets()
        {
            return AllVisuals.OfType<Modeling.BracketGalronexVisual3D>().Any();
        }

        /// <summary>
        /// True only when a base exists and the file at the first base's GumDiskPath is on disk.
        /// </summary>
        private bool HasCalculatedPoints()
        {
            Modeling.BaseGalronexVisual3D first = AllVisuals.OfType<Modeling.BaseGalronexVisual3D>().FirstOrDefault();

            if (first != null && System.IO.File.Exists(first.GumDiskPath)) return true;

            return false;
        }

        /// <summary>
        /// The cloud revision is cleaned before the new one loads, and the name comes from the
        /// slider value cut down to an int, so 3.7 loads "Setup 3".
        /// </summary>
        public void RevisionChanged()
        {
            CleanLoadedCloudRevision();
            LoadCloudRevisionForSetup("Setup " + (int)mainWindow.VersionSlider.Value, true);
        }
        #endregion

        #region Cortaje
        /// <summary>
        /// Turns every pending stripper into a permanent indicator at the current section and then
        /// empties the pending list.
        /// </summary>
        public void FinishStripping()
        {
            foreach (var stripper in Strippers)
            {
                // Visual and manipulator are removed only if the visual is still in the cutting
                // plane, so a stripper that is already gone is skipped without error.
                if (mainWindow.ViewPort1.CuttingPlaneChildrens.Contains(stripper.Visual3D))
                {
                    mainWindow.ViewPort1.CuttingPlaneChildrens.Remove(stripper.Visual3D);
                    mainWindow.ViewPort1.CuttingPlaneChildrens.Remove(stripper.CombinedManipulator);
                }

                stripper.Section = mainWindow.MainViewModel.ModelStatus.Section;
                // The stripper's current model is handed to the new indicator so it can keep
                // showing the same geometry.
                Model3D oldContent = stripper.Visual3D.Content;
                stripper.StripperIndicator = new Aligners.StripperIndicatorVsiVisual(stripper.Tooth1, stripper.Tooth2, stripper, mainWindow.ViewPort1, stripper.Tooth2.MyContainer, oldContent);
                stripper.Tooth1.Strippers.Add(stripper);
            }
            mainWindow.MainViewModel.Strippers.Clear();
            Update();
        }



        #endregion

        #region Aligners

        /// <summary>
        /// Needs at least one tooth visual, because First throws on an empty set; it reads the
        /// aligners of the first tooth only.
        /// </summary>
        public void UpdateIPRSections()
        {
            var lastProcessedObjectiveTooth = AllVisuals.OfType<Modeling.ToothGalronexVisual3D>().First();
            var initialAligner = lastProcessedObjectiveTooth.Aligners;
            if (initialAligner == null) return;
            List<Modeling.Aligner> aligners = new List<Modeling.Aligner>();
            foreach (var aligner in initialAligner)
            {
                // An aligner is kept when some stripper indicator sits at its section key.
                if (VsiList.OfType<Aligners.StripperIndicatorVsiVisual>().Any(p => p.Stripper.Section == aligner.Key))
                {
                    aligners.Add(aligner);
                }
            }
            mainWindow.IPRText.Text = "";
            foreach (var aligner in aligners)
            {
                // Keys are ints, so integer division turns them into stage numbers: keys 300 and
                // 750 give "3, 7, " before the trailing separator is trimmed.
                mainWindow.IPRText.Text += ((aligner.Key / 100).ToString() + ", ");
            }
            if (mainWindow.IPRText.Text.EndsWith(", "))
            {
                mainWindow.IPRText.Text = mainWindow.IPRText.Text.Remove(mainWindow.IPRText.Text.Length - 2);
            }
            // The panel is hidden when no section has an IPR indicator, leaving the text empty.
            mainWindow.IPRPanel.Visibility = aligners.Any() ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Without executeInmediately the request is only queued, and a request with the same tooth
        /// and both flags already waiting is not added twice; with it, the split runs now and the
        /// movement table bar is refreshed.
        /// </summary>
        public void SplitAligners(Modeling.ToothGalronexVisual3D tooth, bool redoAll = false, bool doNotOverride = false, bool executeInmediately = false)
        {
            if (executeInmediately)
            {
                ActualSplitAligners(tooth, redoAll, doNotOverride);
                mainWindow.Actual_update_bar_tableofmovements();
                return;
            }
            if (TeethToSplit.Any(p =>
            p.Tooth == tooth && p.RedoAll == redoAll && p.DoNotOverrideAligners == doNotOverride
            )) return;
            var toSplit = new ToothSplitModel { Tooth = tooth, RedoAll = redoAll, DoNotOverrideAligners = doNotOverride };
            TeethToSplit.Add(toSplit);
        }
        /// <summary>
        /// Splits the path of one tooth into aligner sections between its setups, then tidies
        /// sections shared by all teeth and puts every tooth back at the starting section.
        /// </summary>
        public void ActualSplitAligners(Modeling.ToothGalronexVisual3D tooth, bool redoAll = false, bool doNotOverride = false)
        {
            if (tooth == null) return;

            TorviLio.GalronexLog.Instance.Log("Splitting Tooth: " + tooth.ToothId, TorviLio.LoggingLevel.INFO);

            // With automatic generation off, no sections are touched; only the tooth's manipulator
            // and attachments are refreshed.
            if (!mainWindow.control.AutoAlignerGeneration.IsChecked.GetValueOrDefault())
            {
                tooth.UpdateManipulator();
                tooth.UpdateAttachments();
                return;
            }

            // Stops unless the tooth has an aligner at the current section; section 0 is then
            // reset to no speed and the identity transform as the fixed start.
            if (!tooth.Aligners.ContainsKey(ModelStatus.Section)) return;
            tooth.Aligners[0].Speed = 0;
            tooth.Aligners[0].Transformation = Transform3D.Identity;

            Modeling.Aligner firstAligner = tooth.Aligners[ModelStatus.Section];

            // The current section is used as the start only if it is a setup or has an objective;
            // otherwise section 0 is used.
            if (!(firstAligner.IsSetup || (firstAligner.Objective != null))) firstAligner = tooth.Aligners[0];

            Modeling.Aligner prevSetup = firstAligner;

            // When the start has objectives, prevSetup becomes the aligner with the highest key
            // below the one whose Objective is the first objective; First throws if no such
            // aligner exists.
            if (firstAligner.Objectives.Count > 0)
                prevSetup = tooth.Aligners.Where(p => p.Key < tooth.Aligners.First(a => a.Objective == firstAligner.Objectives.First()).Key).OrderByDescending(p => p.Key).First();
            // Targets are later sections that are setups, carry an objective, or whose transform
            // differs from prevSetup's; with redoAll, every setup or objective section above 0 is
            // redone instead.
            var selectedSetups = tooth.Aligners.Where(p => p.Key > prevSetup.Key && (p.IsSetup || (p.Objective != null) || p.Transformation.Value != prevSetup.Transformation.Value));
            if (redoAll)
            {
                selectedSetups = tooth.Aligners.Where(p => (p.IsSetup || (p.Objective != null)) && p.Key > 0);
            }

            // ToList fixes the target list first, because the loop deletes and adds sections.
            foreach (var nextSetup in selectedSetups.ToList())
            {
                if (ModelStatus.Section != nextSetup.Key)
                {
                    MoveToothAndSectionTo(tooth, nextSetup.Key, true);

                }
                var currentSetup = tooth.Aligners[ModelStatus.Section];

                // When the override box is checked and the caller did not forbid it, each target
                // gets a copy of the start's transform, so changes to it never alter the start.
                if ((mainWindow.ReviseSetupControl.OverrideAfterAlignersCb.IsChecked ?? false) && !doNotOverride)
                {
                    currentSetup.Transformation = firstAligner.Transformation.Clone();
                }

                // Process all intermediate setups to this one.
                var nextSetupToFirst = tooth.Aligners.Where(p => p.Key < currentSetup.Key && (p.IsSetup || p.Objective != null)).OrderByDescending(p => p.Key).First();


                tooth.AlignerSplit();

                CleanEmptyAligners(nextSetupToFirst, currentSetup);

                CloneAlignersDifferentThanLast(nextSetupToFirst, currentSetup);
                tooth.AddBox(false, false, false, false, true, true);
            }


            // After all targets are done the section list is rebuilt, and every tooth is moved
            // back to the start section and redrawn there.
            Aligners = GetAlignersForSections();
            foreach (Modeling.ToothGalronexVisual3D aVisual in AllVisuals.OfType<Modeling.ToothGalronexVisual3D>())
            {
                MoveToothAndSectionTo(aVisual, firstAligner.Key, true);
                aVisual.UpdateTransform();
                aVisual.UpdateAttachments();
                aVisual.UpdateManipulator();
            }
            EnableDisableMovementsControls();
            UpdateTableOfMovementsData();
            UpdateAlignerStatus(true);
            tooth.UpdateObjectivesTable();
            if (mainWindow.ViewPort1.SelectedTooth != null)
            {
                mainWindow.ViewPort1.SelectedTooth.UpdateOclussogramInThreeView();
            }
            RestartTimers();
        }

        /// <summary>
        /// Lets each tooth adjust its aligners between the two given sections through
        /// FixNewAligners.
        /// </summary>
        private void CloneAlignersDifferentThanLast(Modeling.Aligner prevAligner, Modeling.Aligner lastAligner)
        {
            foreach (Modeling.ToothGalronexVisual3D aVisual in AllVisuals.OfType<Modeling.ToothGalronexVisual3D>())
            {
                aVisual.FixNewAligners(prevAligner, lastAligner);
            }
        }

        /// <summary>
        /// A section strictly between the two aligners is dropped only when no tooth has speed
        /// there, an empty delay, or an objective; the candidates come from the first tooth's keys.
        /// </summary>
        private void CleanEmptyAligners(Modeling.Aligner prevAligner, Modeling.Aligner lastAligner)
        {
            List<int> setupToRemove = new List<int>();
            List<Modeling.ToothGalronexVisual3D> toothsClone = AllVisuals.OfType<Modeling.ToothGalronexVisual3D>().ToList();
            foreach (Modeling.Aligner nextSetup in toothsClone.First().Aligners.Where(p => p.Key > prevAligner.Key && p.Key < lastAligner.Key).ToList())
            {
                bool canBeRemoved = true;
                foreach (Modeling.ToothGalronexVisual3D extractedTooth in toothsClone)
                {
                    if (extractedTooth.Aligners.ContainsKey(nextSetup.Key))
                    {
                        if (extractedTooth.Aligners[nextSetup.Key].Speed > 0 || extractedTooth.Aligners[nextSetup.Key].isEmptyDelay || extractedTooth.Aligners[nextSetup.Key].Objective != null)
                        {
                            canBeRemoved = false;
                            break;
                        }
                    }
                }
                if (canBeRemoved)
                {
                    setupToRemove.Add(nextSetup.Key);
                }
            }
            // Candidates are deleted in the order found, and each earlier deletion moves the next
            // key down by 100: if 300 and 500 are found, sections 300 and then 400 are deleted,
            // which is right only when the keys come in ascending order.
            int countRemoved = 0; ;
            foreach (int key in setupToRemove)
            {
                DeleteSection(key - countRemoved);
                countRemoved += 100;
            }
        }

        /// <summary>
        /// Walks setups in pairs from prevAligner upward: when no tooth has speed above 0 in any
        /// section after the lower setup up to and including the upper one, the upper setup is
        /// marked for removal.
        /// </summary>
        public void CleanEmptySetups(Modeling.Aligner prevAligner, Modeling.Aligner lastAligner)
        {
            List<int> setupToRemove = new List<int>();
            List<Modeling.Aligner> setups = AllVisuals.OfType<Modeling.ToothGalronexVisual3D>().First().Aligners.Where(p => p.IsSetup && !(p.Key < prevAligner.Key)).OrderBy(p => p.Key).ToList();

            for (int i = 0; i < setups.Count() - 1; i++)
            {
                bool canBeRemoved = true;
                foreach (Modeling.Aligner nextSetup in AllVisuals.OfType<Modeling.ToothGalronexVisual3D>().First().Aligners.Where(p => p.Key > setups[i].Key && !(p.Key > setups[i + 1].Key)))
                {
                    foreach (Modeling.ToothGalronexVisual3D extractedTooth in AllVisuals.OfType<Modeling.ToothGalronexVisual3D>())
                    {
                        if (extractedTooth.Aligners.ContainsKey(nextSetup.Key) && extractedTooth.Aligners[nextSetup.Key].Speed > 0)
                        {
                            // Break leaves only the tooth loop, but once canBeRemoved is false it
                            // stays false for the remaining sections.
                            canBeRemoved = false;
                            break;
                        }
                    }
                }
                if (canBeRemoved)
                {
                    setupToRemove.Add(setups[i + 1].Key);
                }
            }
            // Deleting from the highest key down keeps the lower keys still in the list valid, so
            // no shift is applied here, unlike CleanEmptyAligners.
            setupToRemove.Sort();
            setupToRemove.Reverse();

            foreach (int key in setupToRemove)
            {
                DeleteSection(key);
            }

        }
        #endregion

        #region Print

        /// <summary>
        /// Builds a visual for one arch at one section to print; section is cast to int, so 250.9
        /// is treated as 250.
        /// </summary>
        public ModelVisual3D GetPrintAligner(GarroLix.Tools.Arches arch, double section, bool addJigs = false)
        {
            mainWindow.control.ShowBaseCb.IsChecked = true;
            mainWindow.control.ViewUpperCb.IsChecked = true;
            mainWindow.control.ViewLowerCb.IsChecked = true;

            // The flag stays raised while the scene is moved to the section and is cleared at the
            // end.
            something_change = true;
            ModelStatus.Section = (int)section;

            // This query is lazy, so it is evaluated again when simulation mode is turned off at
            // the end.
            IEnumerable<Modeling.GalronexVisual3D> originalShowItems = AllVisuals.OfType<Modeling.ToothGalronexVisual3D>().Where(p => p.Aligners.Count > 0);
            foreach (Modeling.GalronexVisual3D pt in originalShowItems)
            {
                pt.SectionSimulationMode = true;
            }
            RefreshGum((int)section, true);
            Update();
            MoveTo((int)section);
            ModelVisual3D result = new ModelVisual3D();
            // Arch visuals are chosen once, and only those on screen are exported, except for the
            // jigs and brackets added below.
            List<Modeling.GalronexVisual3D> aviList = AllVisuals.Where(p => p.ParentTheModel.Arch == arch).ToList();

            foreach (Modeling.GalronexVisual3D item in aviList.Where(p => p.OnScreen))
            {
                if (item is Modeling.BaseGalronexVisual3D bt)
                {
                    // Bases with a set cut point are cut first, but only when CutBase is on.
                    if (bt.CutPoint.HasValue && CutBase)
                    {
                        bt.CutBase(bt.CutPoint, CutBase);
                    }
                    // A trim line is exported only for bases with more than three points. It is
                    // the line RefreshTrimLine draws beside the base in the arch's container.
                    if (bt.TrimLinePoints != null && bt.TrimLinePoints.Count > 3)
                    {
                        Visual3D trimLine = bt.MyContainer.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == bt.ParentTheModel.Arch.ToString() + "TrimLine");
                        if (trimLine != null)
                        {
                            result.Children.Add(new ModelVisual3D() { Content = trimLine.ToModelVisual3D().Content, Transform = item.Transform });
                        }
                    }
                }
                // Extracted teeth are left out; every other on-screen visual is copied with its
                // current content and transform.
                if (!(item is Modeling.ToothGalronexVisual3D toothArcadVisual3D && toothArcadVisual3D.Extracted))
                {
                    if (item is Modeling.ToothGalronexVisual3D toothArcadVisual3D1)
                    {
                        toothArcadVisual3D1.SectionSimulationMode = true;
                        // The tooth's own Transform is replaced with its final transform, so it
                        // keeps that transform after this method returns.
                        item.Transform = toothArcadVisual3D1?.GetFinalTransform3D();
                        toothArcadVisual3D1.SectionSimulationMode = false;
                    }
                    result.Children.Add(new ModelVisual3D() { Content = item.Content, Transform = item.Transform });
                    if (item is Modeling.ToothGalronexVisual3D toothArcadVisual3D2 && toothArcadVisual3D2?.TagVisual != null)
                    {
                        result.Children.Add(new ModelVisual3D() { Content = toothArcadVisual3D2?.TagVisual.Content, Transform = toothArcadVisual3D2?.TagVisual.Transform });
                    }
                }
            }
            if (addJigs)
            {
                foreach (Modeling.GalronexVisual3D item in aviList.Where(p => p is Modeling.JigGalronexVisual3D || p is Modeling.BracketGalronexVisual3D))
                {
                    result.Children.Add(new ModelVisual3D() { Content = item.Content, Transform = item.Transform });
                }
            }
            // An attachment is printed only once the section reaches its start stage times 100, so
            // StartStage 3 first appears at section 300.
            foreach (Modeling.VsiVisual item in AllVisuals2.Where(p => p.Arch == arch).ToList().Where(p => p is Aligners.AttachmentVsiVisual))
            {
                if (item is Aligners.AttachmentVsiVisual attachment && section >= attachment.StartStage * 100)
                {
                    result.Children.Add(new ModelVisual3D() { Content = item.Content, Transform = item.Transform });
                }
            }
            // The arch's "TAG" visual is looked up again after UpdateTags, so the copy made is the
            // refreshed one.
            Visual3D upperGum = mainWindow.ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "TAG " + arch.ToString().ToUpper());
            if (upperGum != null)
            {
                UpdateTags(true);
                upperGum = mainWindow.ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "TAG " + arch.ToString().ToUpper());
                if (upperGum != null)
                {
                    result.Children.Add(new ModelVisual3D() { Content = upperGum.ToModelVisual3D().Content, Transform = upperGum.Transform });
                }

            }

            // Simulation mode is switched off on the same teeth that were switched on above.
            foreach (Modeling.GalronexVisual3D rbv in originalShowItems)
            {
                rbv.SectionSimulationMode = false;
            }
            something_change = false;
            return result;
        }
        #endregion

        
        #endregion
    }
}

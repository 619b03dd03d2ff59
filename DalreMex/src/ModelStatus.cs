/*
 * Tracks which section and which model versions are shown, using a FileList of models. The
 * constructor requires a non-empty list; otherwise it shows a message, logs it and ends the
 * process. Setting Section or SelectedVersion rebuilds the per-arch, per-type numbers in Version
 * through UpdateSelectedVersion, so FileList and Version must exist before either is set.
 * GetSection reads the displayed section from numbered aligner labels when the view-only slider is
 * visible, and otherwise returns Section.
 */
using DalreMex.Modeling;
using GarroLix.Tools;
using TorviLio;
using System;
using System.Linq;
using System.Windows;

namespace DalreMex
{
    public class ModelStatus
    {
        /// <summary>
        /// Backing field for Section; go through the property so the event fires and the versions
        /// are recomputed.
        /// </summary>
        private int _section;
        private int _selectedVersion;

        public int MaxSection
        {
            get
            {
                // Max would throw on an empty sequence, and the constructor keeps only a list with
                // at least one model.
                return FileList.Models.Max(p => p.Section);
            }
        }

        public int MaxVersion
        {
            get
            {
                return FileList.Models.Max(p => p.Version);
            }
        }

        /// <summary>The public order id of the open case (the order the doctor approves or revises).</summary>
        public string Order
        {
            get
            {
                // This yields null when there is no running application or the main window is not
                // a MainWindow.
                var window = System.Windows.Application.Current?.MainWindow as MainWindow;
                return window == null ? null : TorviLio.Utils.GetOrderPublicId(window.caseid).ToString();
            }
        }

        /// <summary>Properties of the open case by name; its reports are kept under its order ("IOTreatmentid").</summary>
        public System.Collections.Generic.IDictionary<string, object> CaseProperties =>
            new System.Collections.Generic.Dictionary<string, object> { ["IOTreatmentid"] = Order };

        public event ShowBaseChangedHandler ShowBaseChanged;
        public event SectionChangedHandler SectionChanged;

        public int Section
        {
            get { return _section; }
            set
            {
                _section = value;

                if (SectionChanged != null)
                {
                    // Handlers run before the versions are recomputed, so during the callback they
                    // still see the previous Version values.
                    SectionChanged(value);
                }

                // The versions are rebuilt for the new section while keeping the current
                // SelectedVersion as the cap.
                UpdateSelectedVersion(SelectedVersion);
            }
        }

        /// <summary>
        /// A non-null visual takes precedence over vsiVisual; when both are null, Section is
        /// returned.
        /// </summary>
        public int GetSection(GalronexVisual3D visual, VsiVisual vsiVisual = null)
        {
            if (visual != null)
            {
                if (!visual.SectionSimulationMode &&
                    visual.MainWindow.ViewOnlySectionsSlider.Visibility == Visibility.Visible)
                {
                    // Only TryParse writes sectionNumber, and the value it writes is never read;
                    // the filter relies only on the bool result.
                    int sectionNumber = 0;
                    //Get aligner sections
                    var numberedAligners = visual.MainViewModel.UpperAligners.Where(p =>
                    {
                        return (int.TryParse(p.Value.FormattedText.Text, out sectionNumber));
                    });

                    // Upper aligners are the default, and Lower arch swaps in the lower set.
                    if (visual.ParentTheModel.Arch == Arches.Lower)
                    {
                        numberedAligners = visual.MainViewModel.LowerAligners.Where(p =>
                        {
                            return (int.TryParse(p.Value.FormattedText.Text, out sectionNumber));
                        });
                    }

                    // This picks the aligner with the highest numeric label that does not exceed
                    // the slider. For example, labels 1, 3 and 5 with the slider at 4 give 3. The
                    // method returns that entry's Key, not the parsed label.
                    var section = numberedAligners.Where(p => int.Parse(p.Value.FormattedText.Text) <= visual.MainWindow.ViewOnlySectionsSlider.Value).OrderByDescending(p => int.Parse(p.Value.FormattedText.Text)).FirstOrDefault();

                    return section.Key;
                }

                // In simulation mode, or when the slider is hidden, the stored Section is used.
                return Section;
            }
            else if (vsiVisual != null)
            {
                // Same slider rule as for a GalronexVisual3D, reached through the viewport of the
                // VsiVisual.
                if (!vsiVisual.SectionSimulationMode &&
                    vsiVisual.GalronexViewPort.MainWindow.ViewOnlySectionsSlider.Visibility == Visibility.Visible)
                {
                    int sectionNumber = 0;
                    //Get aligner sections
                    var numberedAligners = vsiVisual.GalronexViewPort.MainViewModel.UpperAligners.Where(p =>
                    {
                        return (int.TryParse(p.Value.FormattedText.Text, out sectionNumber));
                    });

                    if (vsiVisual.Arch == Arches.Lower)
                    {
                        numberedAligners = vsiVisual.GalronexViewPort.MainViewModel.LowerAligners.Where(p =>
                        {
                            return (int.TryParse(p.Value.FormattedText.Text, out sectionNumber));
                        });
                    }

                    var section = numberedAligners.Where(p => int.Parse(p.Value.FormattedText.Text) <= vsiVisual.GalronexViewPort.MainWindow.ViewOnlySectionsSlider.Value)
                        .OrderByDescending(p => int.Parse(p.Value.FormattedText.Text)).FirstOrDefault();


                    return section.Key;
                }

                return Section;
            }

            return Section;
        }

        /// <summary>
        /// ShowBase passes straight through to this private property and raises no event.
        /// </summary>
        private bool Showbase { get; set; }

        public bool ShowBase
        {
            get
            {
                return Showbase;
            }
            set
            {
                Showbase = value;
            }
        }

        /// <summary>
        /// The constructor sets this to true only when the list holds at least one bracket model.
        /// </summary>
        public bool ShowBrackets { get; set; }

        public int SelectedVersion
        {
            get { return _selectedVersion; }
            set
            {
                _selectedVersion = value;
                // Version is recomputed against the current Section, with this value as the upper
                // bound.
                UpdateSelectedVersion(_selectedVersion);
            }
        }

        /// <summary>
        /// Only the constructor creates this object; later updates change its fields in place.
        /// </summary>
        public Versions Version { get; private set; }

        private FileList FileList { get; set; }

        /// <summary>
        /// Holds the version chosen for display for each arch and model type; nothing here writes
        /// Latest.
        /// </summary>
        public class Versions
        {
            public int UpperBase { get; set; }
            public int UpperTooth { get; set; }
            public int UpperBrackets { get; set; }
            public int LowerBase { get; set; }
            public int LowerTooth { get; set; }
            public int LowerBrackets { get; set; }

            public bool Latest { get; set; }
        }

        /// <summary>
        /// For each of the six arch and model-type pairs, this takes the highest version in the
        /// current section and then lowers it to the requested version. For example, versions 1, 2
        /// and 4 with a requested version of 3 give 3, even though no file has version 3. If a pair
        /// has no model in the section, its previous value is kept and capped.
        /// </summary>
        private void UpdateSelectedVersion(int version)
        {
            //Upper Base
            var upperBase = FileList.Models.Where(p => p.ModelType == GarroLix.Tools.ModelTypes.Base && p.Arch == GarroLix.Tools.Arches.Upper && p.Section == Section).Select(p => p.Version);

            if (upperBase.Count() > 0)
            {
                Version.UpperBase = upperBase.Max();
            }

            // The requested version acts as a ceiling, so choosing an older version never shows a
            // newer file.
            if (version < Version.UpperBase)
            {
                Version.UpperBase = version;
            }

            //Lower Base
            var lowerBase = FileList.Models.Where(p => p.ModelType == GarroLix.Tools.ModelTypes.Base && p.Arch == GarroLix.Tools.Arches.Lower && p.Section == Section).Select(p => p.Version);

            // The same highest-then-cap rule applies to the lower base, and to each block below.
            if (lowerBase.Count() > 0)
            {
                Version.LowerBase = lowerBase.Max();
            }

            if (version < Version.LowerBase)
            {
                Version.LowerBase = version;
            }

            //Upper Tooth
            var upperTooth = FileList.Models.Where(p => p.ModelType == GarroLix.Tools.ModelTypes.Tooth && p.Arch == GarroLix.Tools.Arches.Upper && p.Section == Section).Select(p => p.Version);

            if (upperTooth.Count() > 0)
            {
                Version.UpperTooth = upperTooth.Max();
            }

            if (version < Version.UpperTooth)
            {
                Version.UpperTooth = version;
            }

            //Lower Tooth
            var lowerTooth = FileList.Models.Where(p => p.ModelType == GarroLix.Tools.ModelTypes.Tooth && p.Arch == GarroLix.Tools.Arches.Lower && p.Section == Section).Select(p => p.Version);

            if (lowerTooth.Count() > 0)
            {
                Version.LowerTooth = lowerTooth.Max();
            }

            if (version < Version.LowerTooth)
            {
                Version.LowerTooth = version;
            }

            //Upper Bracket
            var upperBrackets = FileList.Models.Where(p => p.ModelType == GarroLix.Tools.ModelTypes.Bracket && p.Arch == GarroLix.Tools.Arches.Upper && p.Section == Section).Select(p => p.Version);

            if (upperBrackets.Count() > 0)
            {
                Version.UpperBrackets = upperBrackets.Max();
            }

            if (version < Version.UpperBrackets)
            {
                Version.UpperBrackets = version;
            }

            //Lower Bracket
            var lowerBrackets = FileList.Models.Where(p => p.ModelType == GarroLix.Tools.ModelTypes.Bracket && p.Arch == GarroLix.Tools.Arches.Lower && p.Section == Section).Select(p => p.Version);

            if (lowerBrackets.Count() > 0)
            {
                Version.LowerBrackets = lowerBrackets.Max();
            }

            if (version < Version.LowerBrackets)
            {
                Version.LowerBrackets = version;
            }
        }

        public ModelStatus(FileList modellist)
        {
            // A null list and an empty list both take the exit path below.
            if (modellist != null && modellist.Models.Count > 0)
            {
                // Version and FileList must exist before SelectedVersion is set, because its
                // setter calls UpdateSelectedVersion, which reads and writes both.
                Version = new Versions();

                FileList = modellist;

                // The view starts at the highest version found across all models. At this point
                // Section is still 0, so the Section assignment below recomputes the versions.
                SelectedVersion = FileList.Models.Max(p => p.Version);

                if (FileList.Models.Any(p => p.ModelType == GarroLix.Tools.ModelTypes.Base))
                {
                    ShowBase = true;
                    // When base models exist, the view starts at the lowest section that has a
                    // base.
                    Section = FileList.Models.Where(p => p.ModelType == GarroLix.Tools.ModelTypes.Base).Min(p => p.Section);
                }
                else
                {
                    // Without any base model, the view starts at the lowest section of any model.
                    Section = FileList.Models.Min(p => p.Section);
                }

                ShowBrackets = FileList.Models.Any(p => p.ModelType == GarroLix.Tools.ModelTypes.Bracket);
            }
            else
            {
                MessageBox.Show("No Files Found.");
                GalronexLog.Instance.Log("No Files Found.", LoggingLevel.ERROR, false);
                // The process ends with exit code 1 after the message and the log entry.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// The handler takes a double, but Section passes its int value.
        /// </summary>
        public delegate void SectionChangedHandler(double value);
        public delegate void ShowBaseChangedHandler(bool value);
    }
}

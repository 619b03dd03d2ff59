/*
 * Holds the view state behind the main window's 3D scene of teeth and gums: timers, per-arch
 * opacity, display toggles, the upper and lower bar requirement meshes and the gum transforms
 * copied onto visuals. The opacity setters and the bracket and base toggles push each new value
 * out through OpacityChanged or MoveTo, then call Update to redraw. The Compute...RequirementBase
 * methods build label text from CaseID or window fields, ask GarroTors for meshes, and store them
 * in UpperBarRequirement, LowerBarRequirement and their Aux lists.
 * CopyGumTransformationsFromDataModel reads per-visual matrices from MainModelManager, converts
 * them through internalCopyGumSection, and sets gumsDataCopied so that later calls return at once.
 */
using GarroTor;
using GarroLix.Tools;
using TorviLio;
using DalreMex.Modeling;
using DigitalRune.Geometry;
using g3;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        public System.Windows.Threading.DispatcherTimer GumTimer { get; set; }
        public System.Windows.Threading.DispatcherTimer SavedBorderTimer { get; set; }
        public System.Windows.Threading.DispatcherTimer AlignerGenerationTimer { get; set; }
        public System.Windows.Threading.DispatcherTimer TagGenerationTimer { get; set; }
        public System.Windows.Threading.DispatcherTimer AutoSaveTimer { get; set; }
        public System.Windows.Threading.DispatcherTimer PenetrationTimer { get; set; }
        public System.Windows.Threading.DispatcherTimer AutoRepeatTimer { get; set; }
        public bool something_change { get; set; }
        public bool something2update { get; set; }
        public GarroLix.MainModel MainModelManager { get; set; }

        public MainWindow mainWindow;

        private double _progressBarValue;

        public Arches SelectedArch { get; set; }

        public int? SelectedVersion { get; set; }

        public DMesh3 LowerBarRequirement { get; set; }
        public List<DMesh3> AuxLowerBarRequirement { get; set; }

        public DMesh3 UpperBarRequirement { get; set; }
        public List<DMesh3> AuxUpperBarRequirement { get; set; }

        public DMesh3 ExclusionArea { get; set; }
        private HashSet<string> _cachedHighRotTeethIds;
        private int? _cachedHighRotSection;

        public bool PositionedBar { get; set; }

        public bool HasAttachments { get; set; }

        /// <summary>
        /// Raises ProgressBarValue on every set, even when the value has not changed, so bound
        /// progress controls refresh each time.
        /// </summary>
        public double ProgressBarValue
        {
            get { return this._progressBarValue; }
            set
            {
                this._progressBarValue = value;
                RaisePropertyChanged("ProgressBarValue");
            }
        }

        public event EventHandler<EventArgs> ApplicationStatusChanged;

        /// <summary>
        /// The null-conditional call makes raising the event a no-op when no handler is attached.
        /// </summary>
        public virtual void OnApplicationStatusChanged() {
            this.ApplicationStatusChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Flattens FileList.Models into every child's Visual3D. The query is lazy, so each
        /// enumeration walks the current model tree again and picks up visuals added since the last
        /// read.
        /// </summary>
        public IEnumerable<GalronexVisual3D> AllVisuals
        {
            get
            {
                return FileList.Models.SelectMany(p => p.Models.Childrens).Select(p => p.Visual3D);
            }
        }

        /// <summary>
        /// Returns VsiList itself, so enumerating it sees the list as it is at that moment.
        /// </summary>
        public IEnumerable<VsiVisual> AllVisuals2
        {
            get
            {
                return VsiList;
            }
        }

        /// <summary>
        /// Passes the new flag in the fourth MoveTo slot, with the other three slots null. ShowBase
        /// uses the third slot instead. Update then runs without a section recompute.
        /// </summary>
        public bool ShowBrackets
        {
            get { return this._showBrackets; }
            set
            {
                this._showBrackets = value;
                this.MoveTo(null, null, null, value, false);
                this.Update(false);
            }
        }

        /// <summary>
        /// MoveTo gets the flag in its third slot. The wire planes are adjusted before Update, so
        /// the redraw already includes their new placement.
        /// </summary>
        public bool ShowBase
        {
            get { return this._showBase; }
            set
            {
                this._showBase = value;
                this.MoveTo(null, null, value, null, false);

                // AddToFirst is called only when the base is being shown. Hiding the base leaves
                // the wire planes as they are.
                if (value)
                {
                    // Each read of UpperWirePlane or LowerWirePlane runs a fresh query over
                    // AllVisuals. It returns null when no wire plane's parent model has that arch,
                    // so both checks are needed.
                    if (this.UpperWirePlane != null)
                    {
                        this.UpperWirePlane.AddToFirst();
                    }
                    if (this.LowerWirePlane != null)
                    {
                        this.LowerWirePlane.AddToFirst();
                    }
                }

                this.Update(false);
            }
        }

        public WirePlaneGalronexVisual3D UpperWirePlane
        {
            get
            {
                // The result is the first wire plane whose parent model is upper. Any later upper
                // wire planes are ignored.
                return this.AllVisuals.OfType<WirePlaneGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
            }
        }
        public WirePlaneGalronexVisual3D LowerWirePlane
        {
            get
            {
                return this.AllVisuals.OfType<WirePlaneGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
            }
        }

        public string DownloadingStatus { get; set; }

        public event EventHandler<OpacityEventArgs> OpacityChanged;

        protected virtual void OnOpacityChanged(OpacityEventArgs e)
        {
            // Copying the delegate to a local before the null check stops a handler that is
            // removed in between from causing a call on null.
            var handler = OpacityChanged;
            handler?.Invoke(this, e);
        }

        public double _upperOpacity;
        /// <summary>
        /// Takes a percentage and stores a fraction. Setting 50 stores 0.5, and the getter then
        /// returns 0.5, not 50.
        /// </summary>
        public double UpperOpacity
        {
            get { return this._upperOpacity; }
            set
            {
                // Asks for a section recompute only when the arch turns visible or hidden: 0 to 30
                // or 30 to 0 sets the flag, but 30 to 60 does not. Only zero is tested, so
                // comparing the stored fraction with the incoming percentage gives the right
                // answer.
                var newComputeSection = false;
                if (this._upperOpacity == 0 && value > 0)
                {
                    newComputeSection = true;
                }

                if (this._upperOpacity > 0 && value == 0)
                {
                    newComputeSection = true;
                }

                // The fraction is stored before the event is raised, so OpacityChanged handlers
                // and Update both see the new value.
                this._upperOpacity = value / 100;
                this.OnOpacityChanged(new OpacityEventArgs { Arch = Arches.Upper, NewValue = this._upperOpacity });

                // Update is async void: an exception in it reaches the dispatcher, not this
                // catch, so Update itself returns while there is nothing to draw.
                try {
                    this.Update(newComputeSection);
                } catch (Exception exc) {

                }
            }
        }

        public double _lowerOpacity;
        /// <summary>
        /// Uses the same percentage-to-fraction rule and the same recompute test as UpperOpacity.
        /// The event reads the getter, which already returns the fraction just stored.
        /// </summary>
        public double LowerOpacity
        {
            get { return this._lowerOpacity; }
            set
            {
                var newComputeSection = false;
                if (this._lowerOpacity == 0 && value > 0)
                {
                    newComputeSection = true;
                }

                if (this._lowerOpacity > 0 && value == 0)
                {
                    newComputeSection = true;
                }
                this._lowerOpacity = value / 100;
                this.OnOpacityChanged(new OpacityEventArgs { Arch = Arches.Lower, NewValue = this.LowerOpacity });
                try {
                    this.Update(newComputeSection);
                } catch (Exception exc) {
                }
            }
        }

        private double _lowerCbctOpacity;
        /// <summary>
        /// The four CBCT setters scale the percentage the same way and raise OpacityChanged with
        /// CBCT set. They do not call Update, so only OpacityChanged handlers react to them.
        /// </summary>
        public double LowerCbctOpacity
        {
            get { return this._lowerCbctOpacity; }
            set
            {
                this._lowerCbctOpacity = value / 100;
                this.OnOpacityChanged(new OpacityEventArgs { Arch = Arches.Lower, NewValue = this._lowerCbctOpacity, CBCT = true });
            }
        }

        private double _upperCbctOpacity;
        public double UpperCbctOpacity
        {
            get { return this._upperCbctOpacity; }
            set
            {
                this._upperCbctOpacity = value / 100;
                this.OnOpacityChanged(new OpacityEventArgs { Arch = Arches.Upper, NewValue = this._upperCbctOpacity, CBCT = true });
            }
        }

        private double _lowerBoneCbctOpacity;
        /// <summary>
        /// Raises the same Arch and CBCT values as LowerCbctOpacity, so a handler can tell these
        /// two setters apart only by NewValue.
        /// </summary>
        public double LowerBoneCbctOpacity
        {
            get { return this._lowerBoneCbctOpacity; }
            set
            {
                this._lowerBoneCbctOpacity = value / 100;
                this.OnOpacityChanged(new OpacityEventArgs { Arch = Arches.Lower, NewValue = this._lowerBoneCbctOpacity, CBCT = true });
            }
        }

        private double _upperBoneCbctOpacity;
        /// <summary>
        /// Raises the same Arch and CBCT values as UpperCbctOpacity, and stores its fraction in its
        /// own field.
        /// </summary>
        public double UpperBoneCbctOpacity
        {
            get { return this._upperBoneCbctOpacity; }
            set
            {
                this._upperBoneCbctOpacity = value / 100;
                this.OnOpacityChanged(new OpacityEventArgs { Arch = Arches.Upper, NewValue = this._upperBoneCbctOpacity, CBCT = true });
            }
        }

        /// <summary>
        /// Created along with the view model. The getter-only property hands out that same instance
        /// on every read.
        /// </summary>
        public ModelVisual3D _upperModel = new ModelVisual3D();
        public ModelVisual3D UpperModel
        {
            get
            {
                return this._upperModel;
            }
        }

        public ModelVisual3D _lowerModel = new ModelVisual3D();
        public ModelVisual3D LowerModel
        {
            get
            {
                return this._lowerModel;
            }
        }

        public int TrimlineSection { get; set; }

        public List<System.Windows.Media.Color> TrimlineSectionColors { get; set; }

        public CloudHelper cloudHelper;

        public FileList FileList { get; set; }

        /// <summary>
        /// Once this is true, CopyGumTransformationsFromDataModel returns at once. In this code it
        /// is set only from that method's copied argument.
        /// </summary>
        public bool gumsDataCopied = false;

        /// <summary>
        /// Copies gum section transforms from MainModelManager onto base visuals that lack them.
        /// Sections a visual already has are never replaced here. original_model picks the source
        /// table, and copied decides whether later calls are blocked.
        /// </summary>
        public void CopyGumTransformationsFromDataModel(string baseObjectId = null, bool copied = true, bool original_model = false)
        {
            if (this.gumsDataCopied) { return; }

            var something_copied = false;
            // A null id takes every base visual. Otherwise only visuals with a matching ObjectId
            // are taken, which may be none, and then nothing is copied.
            var visualsQueryable = baseObjectId == null ? this.AllVisuals.OfType<BaseGalronexVisual3D>() : this.AllVisuals.OfType<BaseGalronexVisual3D>().Where(p => p.ObjectId == baseObjectId);

            foreach (var visual in visualsQueryable)
            {
                // When original_model is set, GumOriginalDataTransformations is the source;
                // otherwise GumDataTransformations is. Both branches then do the same work per
                // section.
                if (original_model)
                {
                    if (this.MainModelManager.GumOriginalDataTransformations.ContainsKey(visual.ObjectId))
                    {
                        foreach (var dt in this.MainModelManager.GumOriginalDataTransformations[visual.ObjectId])
                        {
                            // Keeps existing sections. If the visual holds section 3 and the
                            // source has sections 3 and 5, only section 5 is converted and stored.
                            if (!visual.GumDataTransformations.ContainsKey(dt.Key))
                            {
                                this.internalCopyGumSection(dt, visual);
                                if (!something_copied) { something_copied = true; }
                            }

                            var LastRefreshedModels = new List<GumLastRefreshData>();

                            // For every source section, including ones skipped above, each tooth
                            // visual is asked for SimulatedPreTreatmenTransform3D with that
                            // section key.
                            foreach (var visualToothItem in this.AllVisuals.OfType<ToothGalronexVisual3D>())
                            {
                                var newTransf = visualToothItem.SimulatedPreTreatmenTransform3D(dt.Key);
                                LastRefreshedModels.Add(new GumLastRefreshData { ToothGalronexVisual3D = visualToothItem, Transform3D = newTransf });
                            }
                        }
                    }
                }
                else
                {
                    if (this.MainModelManager.GumDataTransformations.ContainsKey(visual.ObjectId))
                    {
                        foreach (var dt in this.MainModelManager.GumDataTransformations[visual.ObjectId])
                        {
                            // Same rule as the original_model branch: a section key the visual
                            // already holds is left unchanged.
                            if (!visual.GumDataTransformations.ContainsKey(dt.Key))
                            {
                                this.internalCopyGumSection(dt, visual);
                                if (!something_copied) { something_copied = true; }
                            }

                            var LastRefreshedModels = new List<GumLastRefreshData>();

                            foreach (var visualToothItem in this.AllVisuals.OfType<ToothGalronexVisual3D>())
                            {
                                var newTransf = visualToothItem.SimulatedPreTreatmenTransform3D(dt.Key);
                                LastRefreshedModels.Add(new GumLastRefreshData { ToothGalronexVisual3D = visualToothItem, Transform3D = newTransf });
                            }
                        }
                    }
                }
            }

            // With copied false the guard stays open, so the next call scans again and fills any
            // sections added to the source since this one.
            this.gumsDataCopied = copied;
        }

        /// <summary>
        /// Turns one section's map of index to Matrix4f into a map of index to WPF Transform3D and
        /// stores it on the visual under the section key.
        /// </summary>
        public void internalCopyGumSection(KeyValuePair<int, IDictionary<int, Matrix4f>> dt, BaseGalronexVisual3D visual)
        {
            IDictionary<int, Transform3D> pairs = new Dictionary<int, Transform3D>();
            foreach (var par in dt.Value)
            {
                // Copies the sixteen elements in the same row and column order, so the WPF matrix
                // keeps the source layout unchanged, translation row or column included.
                MatrixTransform3D transformPredefined = new MatrixTransform3D(
                    new Matrix3D(
                        par.Value[0, 0], par.Value[0, 1], par.Value[0, 2], par.Value[0, 3],
                        par.Value[1, 0], par.Value[1, 1], par.Value[1, 2], par.Value[1, 3],
                        par.Value[2, 0], par.Value[2, 1], par.Value[2, 2], par.Value[2, 3],
                        par.Value[3, 0], par.Value[3, 1], par.Value[3, 2], par.Value[3, 3])
                    );

                // The source is an IDictionary, so its keys are unique and Add cannot hit a
                // duplicate key.
                pairs.Add(par.Key, (Transform3D)transformPredefined);
            }

            // The indexer overwrites any existing section with this key. The add-only rule lives
            // in the caller's ContainsKey check.
            visual.GumDataTransformations[dt.Key] = pairs;
        }

        public int CaseID;

        public void ComputeGebissRequirementBase(int textType, bool centered = false)
        {
            // CaseID 1234 gives "L123400" and "U123400". The U string goes to the upper bar and
            // the L string to the lower bar.
            var labiality = "L" + CaseID + "00";
            var linguality = "U" + CaseID + "00";
            this.UpperBarRequirement = GarroTors.ComputeGebissRequirementBaseForAligners(linguality, textType, centered);
            this.LowerBarRequirement = GarroTors.ComputeGebissRequirementBaseForAligners(labiality, textType, centered);
        }

        /// <summary>
        /// Builds main bars from the same L and U strings as the Gebiss variant. For each arch
        /// handled, it also replaces that arch's Aux list with one tag bar built from
        /// mainWindow.caseid, not CaseID.
        /// </summary>
        public void ComputeIxsaVanRequirementBase(int textType, bool centered = false, Arches arch = Arches.Both)
        {
            var labiality = "L" + CaseID + "00";
            var linguality = "U" + CaseID + "00";

            if (arch == Arches.Upper)
            {
                UpperBarRequirement = GarroTors.ComputeIxsaVanBarForAligners(linguality, textType, centered);

                int auxId = 0;
                var auxCaseId = mainWindow.caseid.ToString();
                // A case id of 201234 starts with "20", so its first two characters are removed,
                // giving "1234". An id of 1234 is used unchanged.
                if (mainWindow.caseid.ToString().StartsWith("20"))
                {
                    auxCaseId = auxCaseId.Remove(0, 2);
                }
                // auxId is always 0, so with Aligner set the text is "U 1234-0", and without it
                // the text is "U 1234". GetTagText then reworks that text with the patient name.
                var auxLabiality = "U " + auxCaseId + (mainWindow.Aligner ? "-" + auxId.ToString() : "");

                auxLabiality = GarroTors.GetTagText(auxLabiality, mainWindow.PatientName);

                // Only the upper Aux list is rebuilt in this branch, so an earlier lower Aux list
                // stays in place.
                this.AuxUpperBarRequirement = new List<DMesh3>();
                this.AuxUpperBarRequirement.Add(GarroTors.ComputeBarRequirementBaseForAligners(auxLabiality, textType, centered, 0, true));
            }
            else if (arch == Arches.Lower)
            {
                LowerBarRequirement = GarroTors.ComputeIxsaVanBarForAligners(labiality, textType, centered);

                int auxId = 0;
                var auxCaseId = mainWindow.caseid.ToString();
                if (mainWindow.caseid.ToString().StartsWith("20"))
                {
                    auxCaseId = auxCaseId.Remove(0, 2);
                }
                var auxLinguality = "L " + auxCaseId + (mainWindow.Aligner ? "-" + auxId.ToString() : "");

                auxLinguality = GarroTors.GetTagText(auxLinguality, mainWindow.PatientName);

                this.AuxLowerBarRequirement = new List<DMesh3>();
                this.AuxLowerBarRequirement.Add(GarroTors.ComputeBarRequirementBaseForAligners(auxLinguality, textType, centered, 0, true));
            }
            else
            {
                // For both arches, the main bars and the two Aux lists are all rebuilt, and each
                // Aux list holds exactly one mesh.
                UpperBarRequirement = GarroTors.ComputeIxsaVanBarForAligners(linguality, textType, centered);
                LowerBarRequirement = GarroTors.ComputeIxsaVanBarForAligners(labiality, textType, centered);

                int auxId = 0;
                var auxCaseId = mainWindow.caseid.ToString();
                if (mainWindow.caseid.ToString().StartsWith("20"))
                {
                    auxCaseId = auxCaseId.Remove(0, 2);
                }
                
                var auxLabiality = "U " + auxCaseId + (mainWindow.Aligner ? "-" + auxId.ToString() : "");
                auxLabiality = GarroTors.GetTagText(auxLabiality, mainWindow.PatientName);

                var auxLinguality = "L " + auxCaseId + (mainWindow.Aligner ? "-" + auxId.ToString() : "");
                auxLinguality = GarroTors.GetTagText(auxLinguality, mainWindow.PatientName);

                this.AuxLowerBarRequirement = new List<DMesh3>();
                this.AuxUpperBarRequirement = new List<DMesh3>();

                this.AuxUpperBarRequirement.Add(GarroTors.ComputeBarRequirementBaseForAligners(auxLabiality, textType, centered, 0, true));
                this.AuxLowerBarRequirement.Add(GarroTors.ComputeBarRequirementBaseForAligners(auxLinguality, textType, centered, 0, true));
            }
        }

        /// <summary>
        /// Uses the same L and U strings as ComputeGebissRequirementBase. Unlike the IxsaVan
        /// variant, it leaves both Aux lists as they were.
        /// </summary>
        public void ComputeParaSolidRequirementBase(int textType, bool centered = false, Arches arch = Arches.Both)
        {
            var labiality = "L" + CaseID + "00";
            var linguality = "U" + CaseID + "00";

            if (arch == Arches.Upper)
            {
                UpperBarRequirement = GarroTors.ComputeParaSolidBarForAligners(linguality, textType, centered);
            }
            else if (arch == Arches.Lower)
            {
                LowerBarRequirement = GarroTors.ComputeParaSolidBarForAligners(labiality, textType, centered);
            }
            else
            {
                UpperBarRequirement = GarroTors.ComputeParaSolidBarForAligners(linguality, textType, centered);
                LowerBarRequirement = GarroTors.ComputeParaSolidBarForAligners(labiality, textType, centered);
            }
        }

        public void ComputeLanreNorAlignersRequirementBase(int textType, double textSize, double spacing, bool centered = false)
        {
            // Here the suffix follows the id returned by GetOrderPublicId, so the text ends in
            // "L00" or "U00" instead of starting with the letter.
            var labiality = TorviLio.Utils.GetOrderPublicId(CaseID) + "L00";
            var linguality = TorviLio.Utils.GetOrderPublicId(CaseID) + "U00";
            this.UpperBarRequirement = GarroTors.ComputeLanreNorAlignersBaseForAligners(linguality, textType, textSize, spacing, centered);
            this.LowerBarRequirement = GarroTors.ComputeLanreNorAlignersBaseForAligners(labiality, textType, textSize, spacing, centered);
        }

        /// <summary>
        /// The arch value itself is passed through for a single arch; in the both arch branch each
        /// helper call gets its own arch.
        /// </summary>
        public void ComputeCandidAlignersRequirementBase(Arches arch, int caseid, int textType, double textSize, double spacing, bool centered = false)
        {
            if (arch == Arches.Upper)
            {
                UpperBarRequirement = GarroTors.ComputeCandidAlignersBaseForAligners(arch, caseid, textType, textSize, spacing, centered);
            }
            else if (arch == Arches.Lower)
            {
                LowerBarRequirement = GarroTors.ComputeCandidAlignersBaseForAligners(arch, caseid, textType, textSize, spacing, centered);
            }
            else
            {
                UpperBarRequirement = GarroTors.ComputeCandidAlignersBaseForAligners(Arches.Upper, caseid, textType, textSize, spacing, centered);
                LowerBarRequirement = GarroTors.ComputeCandidAlignersBaseForAligners(Arches.Lower, caseid, textType, textSize, spacing, centered);
            }
        }

        /// <summary>
        /// The both arch branch hands the same arch value to both calls; the bar does not depend on
        /// it.
        /// </summary>
        public void ComputeJalvoLorRequirementBase(Arches arch, bool centered = true)
        {
            if (arch == Arches.Upper)
            {
                UpperBarRequirement = GarroTors.ComputeJalvoLorBaseBarForAligners(arch, centered);
            }
            else if (arch == Arches.Lower)
            {
                LowerBarRequirement = GarroTors.ComputeJalvoLorBaseBarForAligners(arch, centered);
            }
            else
            {
                UpperBarRequirement = GarroTors.ComputeJalvoLorBaseBarForAligners(arch, centered);
                LowerBarRequirement = GarroTors.ComputeJalvoLorBaseBarForAligners(arch, centered);
            }
        }

        /// <summary>
        /// both selects the arches: 1 builds only the lower bar, 2 only the upper bar, and any
        /// other value builds both, upper first. The text is "00L-" or "00U-" followed by the
        /// Weltera id.
        /// </summary>
        public void ComputeWelteraAlignersRequirementBase(int textType, bool centered = false, int both = 0)
        {
            var labiality = String.Empty;
            var linguality = String.Empty;

            String pointPliotId;

            // A blank or missing WelteraId falls back to a ten zero id, so the bar text is always
            // built.
            if (String.IsNullOrWhiteSpace(mainWindow._portalConfig.WelteraId))
            {
                pointPliotId = "0000000000";
            }
            else
            {
                pointPliotId = mainWindow._portalConfig.WelteraId;
            }

            if (both == 1)
            { 
                labiality = "00L-" + pointPliotId;
                // A fresh Aux list is handed to the base helper. Each mesh it holds afterwards
                // gets the same label through addTextToSlotWeltera, and an empty list leaves the
                // loop with nothing to do.
                AuxLowerBarRequirement = new List<DMesh3>();
                LowerBarRequirement = GarroTors.ComputeWelteraAlignersBaseForAligners(labiality, textType, AuxLowerBarRequirement, centered);
                

                for(int i=0; i<AuxLowerBarRequirement.Count; i++)
                {
                    // Each Aux mesh is replaced by the mesh addTextToSlotWeltera returns. Text
                    // size and spacing come from the portal config, not from parameters.
                    AuxLowerBarRequirement[i] = GarroTors.addTextToSlotWeltera(AuxLowerBarRequirement[i], labiality, Arches.Lower, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                }

                // The main bar gets its text last, after its Aux meshes, and is replaced by the
                // returned mesh.
                LowerBarRequirement = GarroTors.addTextToSlotWeltera(LowerBarRequirement, labiality, Arches.Lower, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
            }
            else if (both == 2)
            {
                linguality = "00U-" + pointPliotId;
                // Mirrors the lower branch, using the "00U-" text and the upper fields, and leaves
                // the lower bar and its Aux list as they were.
                AuxUpperBarRequirement = new List<DMesh3>();
                UpperBarRequirement = GarroTors.ComputeWelteraAlignersBaseForAligners(linguality, textType, AuxUpperBarRequirement, centered);

                for(int i=0; i<AuxUpperBarRequirement.Count; i++)
                {
                    AuxUpperBarRequirement[i] = GarroTors.addTextToSlotWeltera(AuxUpperBarRequirement[i], linguality, Arches.Upper, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                }

                UpperBarRequirement = GarroTors.addTextToSlotWeltera(UpperBarRequirement, linguality, Arches.Upper, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
            }
            else
            {
                labiality = "00L-" + pointPliotId;
                linguality = "00U-" + pointPliotId;
                // Both Aux lists are reset before either helper runs, so no mesh from an earlier
                // call carries over into either arch.
                AuxLowerBarRequirement = new List<DMesh3>();
                AuxUpperBarRequirement = new List<DMesh3>();
                UpperBarRequirement = GarroTors.ComputeWelteraAlignersBaseForAligners(linguality, textType, AuxUpperBarRequirement, centered);
                for(int i=0; i<AuxUpperBarRequirement.Count; i++)
                {
                    AuxUpperBarRequirement[i] = GarroTors.addTextToSlotWeltera(AuxUpperBarRequirement[i], linguality, Arches.Upper, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                }

                UpperBarRequirement = GarroTors.addTextToSlotWeltera(UpperBarRequirement, linguality, Arches.Upper, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                // The lower bar is built only after the upper bar and its Aux meshes have received
                // their text.
                LowerBarRequirement = GarroTors.ComputeWelteraAlignersBaseForAligners(labiality, textType, AuxLowerBarRequirement, centered);
                for(int i=0; i<AuxLowerBarRequirement.Count; i++)
                {
                    AuxLowerBarRequirement[i] = GarroTors.addTextToSlotWeltera(AuxLowerBarRequirement[i], labiality, Arches.Lower, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
                }
                LowerBarRequirement = GarroTors.addTextToSlotWeltera(LowerBarRequirement, labiality, Arches.Lower, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, textType);
            }
        }

        public ModelStatus ModelStatus;

        public List<string> TeethIDs;

        public string CurrentToothID;
        public int count;

        private ToothGalronexVisual3D _closestTooth;

        private int? attachmentEndAt = null;

        public bool first_time_computed;
    }
}

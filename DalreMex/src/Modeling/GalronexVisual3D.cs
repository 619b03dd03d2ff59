/*
 * Base behaviour for every selectable 3D object in the arch view. Each instance wires itself in
 * the constructor to its viewport, to the main window's revise-setup panel and to the view model,
 * then answers selection, hover, opacity and single-object events by updating its flags and
 * calling Paint. Placement comes from a stack of cumulative groups in RevisedTransformationList.
 * Transform clicks append to that stack or fold into OriginalTransform3D, undo pops it and reset
 * replaces it, and Transform is then reassigned from GetFinalTransform3D on most of those paths.
 * Paint builds the material from Color and Opacity, which read selection, notes, expert mode and
 * per-arch opacity. Show and the single-object handlers add or remove the visual from its arch
 * container, and Dispose detaches the selection, input, opacity and revise-panel handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.About;
using DalreMex.Aligners;
using DalreMex.ALB;
using DalreMex.Extensions;
using DalreMex.Modifications;
using DalreMex.PanelEditor;
using GarroLix;
using GarroLix.Tools;
using TorviLio;
using DynamicProperty;
using HelixToolkit.Wpf;
using MeshGeometry3D = System.Windows.Media.Media3D.MeshGeometry3D;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace DalreMex.Modeling
{
    /// <summary>
    /// Abstract base that subclasses adjust through the virtual members such as Editable, Material,
    /// Paint, GetFinalTransform3D and the selection handlers, while several members here test
    /// directly for BracketGalronexVisual3D, ToothGalronexVisual3D and other subclass types.
    /// </summary>
    public abstract class GalronexVisual3D : ModelVisual3D, IDisposable, ISelectable, IClickable, IListable, IId, IGalronexVisual, IMirrorable, ITransformable, IPaintable, IOpacityControl
    {
        /// <summary>
        /// Built by CreateContextMenu during construction and read through the GalronexContextMenu
        /// property, which returns null instead of this menu when none of its items is visible.
        /// </summary>
        public GalronexContextMenu _galronexContextMenu;
        /// <summary>
        /// SimulatedPreTreatmenTransform3D clears this flag while it computes a transform and then
        /// puts back the value it had before.
        /// </summary>
        public bool SimulatePostMode;


        /// <summary>
        /// Readonly highlight colours that the Color property picks from according to selection,
        /// hover and note state.
        /// </summary>
        protected readonly static Color ToothSelected = Color.FromRgb(217, 255, 219);
        protected readonly static Color ToothSelectedHover = Color.FromRgb(179, 255, 183);
        protected readonly static Color ToothHover = Color.FromRgb(202, 255, 248);
        protected readonly static Color ToothWithNote = Color.FromArgb(255, 255, 184, 207);
        protected readonly static Color BaseColor = Color.FromArgb(255,255,200,200);
        protected readonly static Color ToothWithNoteHover = Color.FromArgb(255, 255, 148, 183);

        /// <summary>
        /// These three are static but not readonly, so assigning one changes the colour for every
        /// visual in the process at once; ToothNormal is also the fallback that Color returns in
        /// several branches.
        /// </summary>
        protected static Color BackMaterial = Color.FromArgb(255, 255, 148, 183);
        protected static Color ToothNormal = Colors.White;
        protected static Color ToothWithPrevousTransform = Colors.White;
        protected readonly static Color ToothWithPrevousTransformHover = Color.FromRgb(202, 255, 248);

        /// <summary>
        /// Base placement into which section-zero transform clicks fold new moves; the
        /// GetFinalTransform3D of this class does not read it, so here it only affects
        /// OriginalCenter.
        /// </summary>
        public Transform3D OriginalTransform3D { get; set; }
        public Transform3D ResetTransform3D { get; set; }

        /// <summary>
        /// Leaves Note, the revision list, ObjectId and all event wiring unset; those are set up
        /// only by the indexed constructor.
        /// </summary>
        protected GalronexVisual3D()
        {
        }

        /// <summary>The pre-treatment transform at the section on screen.</summary>
        public Transform3D SimulatedPreTreatmenTransform3D() => SimulatedPreTreatmenTransform3D(MainViewModel.ModelStatus.Section);

        /// <summary>
        /// Retorna a transform como ela esta vendo em pre follow-up
        /// </summary>
        public Transform3D SimulatedPreTreatmenTransform3D(int section)
        {

            // Saves the post-mode flag and the shown section so the transform of another section
            // can be computed on the shared view-model state and that state put back afterwards.
            // SectionSimulationMode is not saved: it is always left false on return, whatever it
            // was before.
            var lastSimulateMode = SimulatePostMode;

            SimulatePostMode = false;

            SectionSimulationMode = true;

            var lastSection = MainViewModel.ModelStatus.Section;

            // The section is changed on the shared ModelStatus, so anything that reads it inside
            // GetFinalTransform3D sees the requested one; asking for section 0 while 5 is shown
            // yields the section-0 transform, and 5 is restored afterwards.
            MainViewModel.ModelStatus.Section = section;

            var toReturn =  GetFinalTransform3D();

            MainViewModel.ModelStatus.Section = lastSection;

            SimulatePostMode = lastSimulateMode;

            SectionSimulationMode = false;

            return toReturn;
        }

        /// <summary>
        /// Returns null in this class; a copy is produced only by an override.
        /// </summary>
        public virtual object SimpleClone()
        {
            return null;
        }

        /// <summary>
        /// First base object of the same arch among all visuals, or null when that arch has none;
        /// DelayGum and other callers must allow for null.
        /// </summary>
        public BaseGalronexVisual3D MyBase
        {
            get
            {
                return
                    AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == ParentTheModel.Arch);
            }
        }

        public MainWindow MainWindow
        {
            get
            {
                return Application.Current.MainWindow as MainWindow;
            }
        }

        /// <summary>
        /// Centre of the local content bounds mapped through the current Transform, so it follows
        /// on-screen moves. NotTransformedCenter gives the same point with no transform, and
        /// OriginalCenter maps it through OriginalTransform3D instead.
        /// </summary>
        public Point3D Center
        {
            get
            {
                return Transform.Transform(Content.Bounds.GetCenter());
            }
        }

        public Point3D NotTransformedCenter
        {
            get
            {
                return Content.Bounds.GetCenter();
            }
        }

        public Point3D OriginalCenter
        {
            get
            {
                return OriginalTransform3D.Transform(Content.Bounds.GetCenter());
            }
        }

        /// <summary>
        /// Position of this object within its model, set once by the constructor; ALB lookups and
        /// Brothers match objects on it.
        /// </summary>
        public int Index { get; private set; }
        

        /// <summary>
        /// Stack of cumulative placements. The constructor seeds it with one empty group, and
        /// AddRevision appends groups that each already hold the whole combined matrix, so the last
        /// entry alone gives the current revised position.
        /// </summary>
        public ObservableCollection<Transform3DGroup> RevisedTransformationList { get; set; }
        public List<Transform3DGroup> RedoTransformationList { get; set; }

        #region ISelectable Members

        public TheModel ParentTheModel { get; set; }
        public GalronexViewPort GalronexViewPort { get; set; }

        /// <summary>The viewport under the name the older pieces use.</summary>
        public GalronexViewPort ArcadViewPort => GalronexViewPort;

        public event EventHandler<EventArgs> RevisionTransformed;

        /// <summary>
        /// Runs only when this arch's base object is on screen; stopping the shared GumTimer before
        /// starting it makes every call begin a new countdown.
        /// </summary>
        public void DelayGum()
        {
            if (MyBase != null && MyBase.ShouldBeOnScreen)
            {
                MainViewModel.GumTimer.Stop();
                MainViewModel.GumTimer.Start();
            }
        }

        /// <summary>
        /// True when the section shown equals the highest section known to ModelStatus; MaxVersion
        /// makes the same comparison for the parent model's version.
        /// </summary>
        public bool MaxSection
        {
            get
            {
                return MainViewModel.ModelStatus.Section == MainWindow.MainViewModel.ModelStatus.MaxSection;
            }
        }

        public bool MaxVersion
        {
            get
            {
                return ParentTheModel.Version == MainWindow.MainViewModel.ModelStatus.MaxVersion;
            }
        }

        public bool IsSelected { get; set; }
        public bool IsHover { get; set; }
        public virtual bool Editable { get { return true; } }
        /// <summary>
        /// Reading falls back to a new empty group, which is not stored in the list, when the list
        /// is empty or unset, so edits to that fallback are lost. Writing replaces the last entry
        /// and so needs at least one entry.
        /// </summary>
        public Transform3DGroup LastRevision
        {
            get
            {
                try
                {
                    return RevisedTransformationList.Last();
                }
                catch (Exception)
                {
                    return new Transform3DGroup();
                }
            }
            set { RevisedTransformationList[RevisedTransformationList.Count - 1] = value; }
        }

        /// <summary>
        /// False only when the last group has no children and there is no note. After one
        /// AddRevision the last group holds a single matrix child, so this turns true even when
        /// that matrix is the identity.
        /// </summary>
        public bool HasRevision
        {
            get
            {
                if ((LastRevision.Children.Count == 0) && !HasNote)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True when at least one item of the menu is not collapsed; a menu that does not exist
        /// counts as having nothing to show.
        /// </summary>
        public bool CanShowContextMenu
        {
            get
            {
                if (_galronexContextMenu != null)
                {
                    return _galronexContextMenu.Items.Cast<object>().Select
                            (item => item as MenuItem).
                            Any(mi => mi.Visibility != Visibility.Collapsed);
                }
                return false;
            }
        }

        public string Note { get; private set; }

        /// <summary>
        /// Whitespace counts as no note: "  " trims to length 0.
        /// </summary>
        public bool HasNote
        {
            get { return Note.Trim().Length != 0; }
        }

        public virtual Material Material { get; set; }

        /// <summary>
        /// Precedence: non-expert mode always gets ToothNormal; next comes an unselected object
        /// that has a revision while doctor's transformations are shown; then non-editable objects;
        /// then selection, hover and note state. For example an expert, editable, unselected,
        /// hovered object with a note and no shown revision gets ToothWithNoteHover.
        /// </summary>
        public virtual Color Color
        {
            get
            {
                if (!MainWindow.Expert)
                {
                    return ToothNormal;
                }
                else if (HasRevision && !IsSelected && GalronexViewPort.ShowDoctorsTransformation)
                {
                    return IsHover ? ToothWithPrevousTransformHover : ToothWithPrevousTransform;
                }
                else if (Editable == false)
                {
                    return ToothNormal;
                }
                else if (IsSelected)
                {
                    return IsHover ? ToothSelectedHover : ToothSelected;
                }
                else if (IsHover)
                {
                    return HasNote ? ToothWithNoteHover : ToothHover;
                }
                else
                {
                    return HasNote ? ToothWithNote : ToothNormal;
                }
            }
        }

        /// <summary>
        /// Rules run in order: a selected object is opaque; a bracket whose tooth is selected is
        /// opaque when the move-with-bracket box is ticked; an editable object dims to
        /// InvisibleModeValue while invisible mode has a selection; anything else takes its arch's
        /// opacity. An exception in the bracket check is swallowed and the later rules apply.
        /// </summary>
        public virtual double Opacity
        {
            get
            {
                if (IsSelected)
                {
                    return 1;
                }
                if(IsBracket())
                {
                    try
                    {
                        var me = this as BracketGalronexVisual3D;
                        if (me != null && me.MyTooth != null && me.MyTooth.IsSelected)
                        {
                            // IsChecked is a nullable bool, and null, the indeterminate state, is
                            // treated as unticked.
                            if (MainWindow.ReviseSetupControl.MoveToothWithBracketCb.IsChecked != null && (bool)MainWindow.ReviseSetupControl.MoveToothWithBracketCb.IsChecked)
                            {
                                return 1;
                            }
                        }
                    }
                    catch (Exception) { }

                }

                if (GalronexViewPort.InvisibleMode && GalronexViewPort.SelectedVisual != null && Editable)
                {
                    return GalronexViewPort.InvisibleModeValue;
                }

                // Any arch other than Upper takes the lower opacity.
                return ParentTheModel.Arch == Arches.Upper
                           ? MainViewModel.UpperOpacity
                           : MainViewModel.LowerOpacity;
            }
        }

        private bool IsBracket()
        {
            return this is BracketGalronexVisual3D;
        }

        /// <summary>
        /// Returns null when no item is visible; SelectVisual copies this value into the viewport's
        /// ContextMenu, so such a viewport then has no context menu.
        /// </summary>
        public GalronexContextMenu GalronexContextMenu
        {
            get
            {
                if (!CanShowContextMenu)
                {
                    return null;
                }
                return _galronexContextMenu;
            }
        }

        public event EventHandler<NoteEventArgs> NoteCreated;

        /// <summary>
        /// Takes a snapshot of the handler field before invoking it, so a handler removed on
        /// another thread between the check and the call does not leave a null delegate to invoke.
        /// </summary>
        protected virtual void OnNoteCreated(string note)
        {
            EventHandler<NoteEventArgs> handler = NoteCreated;
            if (handler != null)
            {
                handler(this, new NoteEventArgs { Note = note });
            }
        }

        public event EventHandler<TransformEventArgs> Transformed;

        /// <summary>
        /// The event args carry the viewport of MainWindow.ViewPort1, not this object's
        /// GalronexViewPort.
        /// </summary>
        public virtual void OnTransformed(Direction dir, TransformType transformType, TransformationOption transformationOption, ModelTypes modelType)
        {
            EventHandler<TransformEventArgs> handler = Transformed;
            if (handler != null)
            {
                handler(this, new TransformEventArgs(dir, transformType, MainWindow.ViewPort1.Viewport, transformationOption, modelType));
            }
        }
        #endregion
        #region Clicavel members


        public event EventHandler<CapturePointEventsArgs> PointCaptured;

        /// <summary>
        /// Raised from the shift-click handler with a position relative to the viewport.
        /// </summary>
        protected virtual void OnPointCaptured(Point point)
        {
            EventHandler<CapturePointEventsArgs> handler = PointCaptured;
            if (handler != null)
            {
                handler(this, new CapturePointEventsArgs() { Point = point });
            }
        }

        #endregion
        #region Constructor

        /// <summary>
        /// Order matters: MainViewModel and GalronexViewPort are assigned before anything reads
        /// them, and Content is set before Geometry is read for DistinctPositions.
        /// CreateContextMenu is virtual and is called here, so an override runs before the derived
        /// class's own constructor body has run.
        /// </summary>
        protected GalronexVisual3D(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, Model3D content) : base()
        {
            // A new unique id for each instance; UpdateMyObject may later replace it with the ALB
            // file's id.
            ObjectId = Guid.NewGuid().ToString();
            BoundsPerTransform = new Dictionary<Matrix3D, Rect3D>();
            MainViewModel = MainWindow.MainViewModel;
            OriginalTransform3D = new MatrixTransform3D();
            ResetTransform3D = new MatrixTransform3D();
            // Seeding one empty group keeps the list non-empty, which the LastRevision setter and
            // UndoRevision rely on.
            RevisedTransformationList = new ObservableCollection<Transform3DGroup>() { new Transform3DGroup() };
            Note = "";
            Index = index;
            ParentTheModel = parentTheModel;
            Transformed += GalronexVisual3D_Transformed;
            GalronexViewPort = galronexViewPort;
            // The menu item is looked up by its caption, so both handlers depend on that exact
            // text; checking or unchecking it only re-applies the final transform.
            GalronexViewPort.GalronexContextMenu.GetMenuItem("Show Doctor's Transformations").Checked += ShowPreviousTransformations_Checked;
            GalronexViewPort.GalronexContextMenu.GetMenuItem("Show Doctor's Transformations").Unchecked += ShowPreviousTransformations_UnChecked;
            GalronexViewPort.SingleObject.Checked += SingleObject_Checked;
            GalronexViewPort.SingleObject.Unchecked += SingleObject_Unchecked;
            Content = content;

            // Geometry converts this visual to a mesh, and Distinct removes repeated vertices by
            // Point3D value equality.
            if (Geometry != null && Geometry.Positions != null)
            {
                DistinctPositions = Geometry.Positions.Distinct().ToList();
            }
            // Every instance subscribes to the same viewport events, so each selection, hover or
            // deselection runs these handlers once per visual.
            GalronexViewPort.VisualSelected += GalronexViewPort_VisualSelected;
            GalronexViewPort.AllDeselected += galronexViewPort_AllDeselected;
            GalronexViewPort.VisualHover += GalronexViewPort_VisualHover;
            GalronexViewPort.KeyDown += GalronexViewPort_KeyDown;
            GalronexViewPort.MouseLeftButtonDown += GalronexViewPortOnMouseLeftButtonDown;
            CreateContextMenu();
            MainWindow.MainViewModel.OpacityChanged += MainViewModel_OpacityChanged;
            GalronexViewPort.InvisibleModeChanged += GalronexViewPort_InvisibleModeChanged;
            MainWindow.ReviseSetupControl.TransformClick += ReviseSetupControl_TransformClick;
            MainWindow.ReviseSetupControl.ResetTransformations += ReviseSetupControl_ResetTransformations;
            MainWindow.ReviseSetupControl.UndoTransformationClick += ReviseSetupControl_UndoTransformationClick;
        }

        public List<Point3D> DistinctPositions { get; set; }

        public MeshGeometry3D Geometry
        {
            get { return (this).ToMeshGeometry3D(); }
        }

        #endregion

        /// <summary>
        /// IsHidden is cleared first, so the Show call that follows sees ShouldBeOnScreen true
        /// again (given a visible arch opacity) and puts the visual back into its container.
        /// </summary>
        protected void SingleObject_Unchecked(object sender, RoutedEventArgs e)
        {
            IsHidden = false;
            Show();
        }

        /// <summary>
        /// Compares this object with every visual the viewport currently reports as on screen.
        /// </summary>
        public bool OnScreen
        {
            get
            {
                return GalronexViewPort.GalronexScreenVisuals().Any(p => Equals(p, this));
            }
        }

        /// <summary>
        /// Single-object mode hides every on-screen visual except the selection and any bracket,
        /// axis or box that belongs to a selected tooth. A hidden visual leaves its arch container
        /// and is flagged IsHidden, which makes ShouldBeOnScreen report false.
        /// </summary>
        protected virtual void SingleObject_Checked(object sender, RoutedEventArgs e)
        {
            if (IsSelected || !OnScreen)
                return;

            var visual = this as BracketGalronexVisual3D;

            if (visual != null && visual.MyTooth != null && visual.MyTooth.IsSelected)
                return;

            var axisToothGalronexVisual3D = this as AxisToothGalronexVisual3D;

            if (axisToothGalronexVisual3D != null && axisToothGalronexVisual3D.MyTooth.IsSelected)
                return;

            var toothBoxGalronexVisual = this as ToothBoxGalronexVisual;

            if (toothBoxGalronexVisual != null && toothBoxGalronexVisual.MyTooth.IsSelected)
                return;

            IsHidden = true;

            MyContainer.Children.Remove(this);

        }

        /// <summary>
        /// Any arch other than Upper maps to the lower model container.
        /// </summary>
        public ModelVisual3D MyContainer
        {
            get
            {
                return ParentTheModel.Arch == Arches.Upper ? MainWindow.MainViewModel.UpperModel : MainWindow.MainViewModel.LowerModel;
            }
        }

        /// <summary>
        /// Only the selected objects act on an undo click, so each of several selected objects pops
        /// one entry of its own.
        /// </summary>
        protected void ReviseSetupControl_UndoTransformationClick(object sender, EventArgs e)
        {
            if (IsSelected)
            {
                UndoRevision();
            }
        }

         /// <summary>
         /// With two or more entries the last cumulative group is dropped, e.g. [empty, A, A then
         /// B] becomes [empty, A]; with a single entry that entry is replaced by an empty group, so
         /// the list never becomes empty here.
         /// </summary>
         public void UndoRevision()
        {
            if (RevisedTransformationList.Count > 1)
            {
                RevisedTransformationList.Remove(RevisedTransformationList.Last());

            }
            else
            {
                LastRevision = new Transform3DGroup();
            }

            Transform = GetFinalTransform3D();
        }

        void GalronexVisual3D_Transformed(object sender, TransformEventArgs e)
        {
        }

        void ShowPreviousTransformations_Checked(object sender, RoutedEventArgs e)
        {
            Transform = GetFinalTransform3D();
        }

        void ShowPreviousTransformations_UnChecked(object sender, RoutedEventArgs e)
        {
            Transform = GetFinalTransform3D();
        }

        /// <summary>
        /// Finds the revision entry whose first value equals the parent model's version as
        /// invariant text and takes its second item as the previous configuration. An attachment
        /// whose file name and Index both match this object supplies PreviousRevision, and the
        /// transform read from it is added on top of the current last group.
        /// </summary>
        void LookForPreviousRevision()
        {
            var mod = MainWindow.MainViewModel.Revisions.
                    FirstOrDefault(p => p.Value.FirstOrDefault() != null &&
                                        p.Value.FirstOrDefault().Value ==
                                        ParentTheModel.Version.ToString(CultureInfo.InvariantCulture));

            // Fewer than two items means there is no earlier configuration to read.
            if (mod.Value == null || mod.Value.Count < 2)
            {
                return;
            }
            var lastConfig = mod.Value[1];

            foreach (var attachment in lastConfig.ExtendedProperties)
            {
                // Only the file name is compared, so models with the same name in different
                // folders match alike.
                if (attachment.ExtendedProperties["Filename"].Value == Path.GetFileName(ParentTheModel.Path))
                {
                    if (attachment.ExtendedProperties["Index"].Value ==
                        Index.ToString(CultureInfo.InvariantCulture))
                    {
                        PreviousRevision = attachment.ExtendedProperties["RevisionsCollection"].ExtendedProperties;
                        LastRevision.Children.Add(PrevoiusTransform);
                    }
                }
            }
        }

        public SmartProperty PreviousRevision { get; set; }
        /// <summary>
        /// Source order: a stored PreviousRevision property whose name starts with "Transform";
        /// otherwise, for a tooth, the ToothRevision of the newest previous setup by SavedDate; for
        /// a bracket, the BracketRevision of the tooth's "Setup 1" entry. Identity is returned when
        /// none applies.
        /// </summary>
        public Transform3D PrevoiusTransform
        {
            get
            {
                if (PreviousRevision != null)
                {
                    var property = PreviousRevision.Properties.FirstOrDefault(p => p.Name.StartsWith("Transform"));
                    if (property != null)
                    {
                        var transform = property.ExtendedProperties.ToTransform3D();
                        return transform;
                    }
                }
                else
                {
                    var visual = this as ToothGalronexVisual3D;

                    // Teeth pick the newest setup, e.g. of setups saved on two days the later one
                    // wins.
                    if (visual != null && this is ToothGalronexVisual3D && visual.PreviousSetups != null && visual.PreviousSetups.Count > 0)
                    {
                        var lastSetup = visual.PreviousSetups.OrderByDescending(p => p.Value.SavedDate).Select
                            (p => p.Value).FirstOrDefault();
                        if (lastSetup != null)
                        {
                            return new MatrixTransform3D(lastSetup.ToothRevision);
                        }
                    }

                    var bracketVisual = this as BracketGalronexVisual3D;

                    if (bracketVisual != null && this is BracketGalronexVisual3D && bracketVisual.MyTooth.PreviousSetups != null && bracketVisual.MyTooth.PreviousSetups.Count > 0)
                    {
                        var lastSetup = bracketVisual.MyTooth.PreviousSetups["Setup 1"];
                        if (lastSetup.BracketRevision != null && lastSetup.BracketRevision != null)
                        {
                            return new MatrixTransform3D(lastSetup.BracketRevision.Value);
                        }
                    }

                }
                return Transform3D.Identity;
            }
        }

        /// <summary>
        /// Acts only on the selected objects, then reassigns Transform from GetFinalTransform3D.
        /// </summary>
        public virtual void ReviseSetupControl_ResetTransformations(object sender, EventArgs e)
        {
            if (IsSelected)
            {
                ResetTransformations();
                Transform = GetFinalTransform3D();
            }
        }

        public event EventHandler<EventArgs> TransformationsResseted;


        protected virtual void OnTransformationsResseted()
        {
            EventHandler<EventArgs> handler = TransformationsResseted;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Packs the parent model, Index and the normals, positions and triangle indices of the
        /// content mesh into a new AlbFile.
        /// </summary>
        public AlbFile ToAlb()
        {
            var toReturn = new AlbFile
                {
                    ParentTheModel = ParentTheModel,
                    Index = Index,
                    Geometry = new MainWindow.GalronexGeometry
                        {
                            Normals = Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Normals,
                            Positions = Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions,
                            Triangles = Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().TriangleIndices
                        }
                };
            return toReturn;
        }

        public event EventHandler<EventArgs> RevisionReset;

        /// <summary>
        /// Replaces the collection object rather than clearing it, so anyone still holding the old
        /// collection keeps its entries and no longer sees changes. RevisionReset fires before
        /// Transform is recomputed and TransformationsResseted after.
        /// </summary>
        public void ResetTransformations()
        {
            RevisedTransformationList = new ObservableCollection<Transform3DGroup>() { new Transform3DGroup() };
            OnRevisionReset();
            Transform = GetFinalTransform3D();
            OnTransformationsResseted();
        }


        /// <summary>
        /// Only left shift counts; the point passed on is the mouse position relative to the
        /// viewport.
        /// </summary>
        protected void GalronexViewPortOnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsSelected && Keyboard.IsKeyDown(Key.LeftShift))
            {
                OnPointCaptured(e.GetPosition(GalronexViewPort));
            }
        }


        protected void GalronexViewPort_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Repaints so that Opacity reflects the new invisible-mode value.
        /// </summary>
        protected void GalronexViewPort_InvisibleModeChanged(object sender, InvisibleModeEventArgs e)
        {
            Paint();
        }

        /// <summary>
        /// In this class the toothTransform argument is ignored and the result is the last
        /// cumulative revision combined with an identity matrix.
        /// </summary>
        public virtual Transform3D GetFinalTransform3D(Transform3D toothTransform = null)
        {
            return Transform3DHelper.CombineTransform(new MatrixTransform3D(),
                                                                  LastRevision);
        }

        /// <summary>
        /// These explicit interface members only forward to the protected handlers of the same
        /// name.
        /// </summary>
        void IPaintable.GalronexViewPort_VisualHover(object sender, VisualSelectedEventArgs e)
        {
            GalronexViewPort_VisualHover(sender, e);
        }

        void IPaintable.MainViewModel_OpacityChanged(object sender, OpacityEventArgs e)
        {
            MainViewModel_OpacityChanged(sender, e);
        }

        protected void MainViewModel_OpacityChanged(object sender, OpacityEventArgs e)
        {
            Paint();
        }


        /// <summary>
        /// Clears the check mark on every MenuItem of the menu; items of other types are skipped.
        /// </summary>
        public void UncheckAllContextMenus()
        {
            foreach (var menuItem in GalronexContextMenu.Items.OfType<MenuItem>())
                menuItem.IsChecked = false;
        }

        /// <summary>
        /// Anything that is not a MenuItem is ignored.
        /// </summary>
        public void CheckContextMenu(object obj)
        {
            var menuItem = obj as MenuItem;
            if (menuItem != null)
                menuItem.IsChecked = true;
        }

        protected virtual void CreateContextMenu()
        {
            _galronexContextMenu = new GalronexContextMenu();
        }

        private void viewNote_Click(object sender, RoutedEventArgs e)
        {
        }


        /// <summary>
        /// NoteCreated fires on every call, including one with an empty note.
        /// </summary>
        public void SetNote(string note)
        {
            Note = note;
            OnNoteCreated(note);
        }

        /// <summary>
        /// Objects of the other models that share this model's arch, model type and version and
        /// have the same Index as this one, leaving out this object itself.
        /// </summary>
        public IEnumerable<GalronexVisual3D> Brothers
        {
            get
            {
                return MainWindow.MainViewModel.FileList.Models.Where(
                    p => p.Arch == ParentTheModel.Arch && p.ModelType == ParentTheModel.ModelType && p.Version == ParentTheModel.Version).SelectMany(p => p.Models.Childrens).Where(p => p.Visual3D.Index == Index && !Equals(p.Visual3D, this)).Select(p => p.Visual3D);
            }
        }

        public bool MoveVisual { get; set; }

        /// <summary>
        /// Translate uses the event vector directly. Rotate uses that vector as the axis around
        /// Center with ten times the event angle, so 1.5 becomes 15 degrees. Any other type gives
        /// an identity matrix.
        /// </summary>
        public Transform3D GetNewTransform3D(TransformEventArgs e)
        {
            Transform3D newTransform = new MatrixTransform3D();

            if (e.TransformType == TransformType.Translate)
                newTransform = new TranslateTransform3D(e.TranslateVector3D);
            else if (e.TransformType == TransformType.Rotate)
            {
                newTransform = new RotateTransform3D(new AxisAngleRotation3D(e.TranslateVector3D, e.RotationAngle * 10),
                                           Center);
            }
            return newTransform;
        }

        /// <summary>
        /// Setting SelectedVisual first lets the context-menu line read this object back from the
        /// viewport.
        /// </summary>
        public void SelectVisual()
        {
            GalronexViewPort.SelectedVisual = this;
            GalronexViewPort.ContextMenu = GalronexViewPort.SelectedVisual.GalronexContextMenu;
            GalronexViewPort.OnVisualSelected(this, null, GalronexViewPort.Camera.LookDirection, null, null, null);
        }

        /// <summary>
        /// Clones the current last group, appends the new transform and collapses the result into
        /// one matrix, so each entry is self-contained. Example: from [empty] adding a translate T
        /// gives [empty, {matrix of T}]; adding a rotation R next gives a third entry whose matrix
        /// is T followed by R.
        /// </summary>
        public void AddRevision(Transform3D transform)
        {
            var lastRevision = LastRevision.Clone();
            lastRevision.Children.Add(transform);
            var tg = new Transform3DGroup();
            tg.Children.Add(new MatrixTransform3D(
                       lastRevision.Value));
            RevisedTransformationList.Add(tg);
        }

        /// <summary>
        /// Ao que parece para remover uma revisao basta adiciona-la no sentido oposto
        /// </summary>
        public void RemoveLastRevision(Transform3D transform)
        {
            // Builds and appends an entry exactly as AddRevision does: the given transform is
            // combined with the last group and pushed, so the list only grows here.
            var lastRevision = LastRevision.Clone();
            lastRevision.Children.Add(transform);
            var tg = new Transform3DGroup();
            tg.Children.Add(new MatrixTransform3D(
                       lastRevision.Value));
            RevisedTransformationList.Add(tg);
        }

        /// <summary>
        /// Only selected objects act on the click, and the new transform is built from each
        /// object's own Center.
        /// </summary>
        public virtual void ReviseSetupControl_TransformClick(object sender, TransformEventArgs e)
        {
            if (IsSelected)
            {

                var newTransform = GetNewTransform3D(e);


                // From section 100 up the move is recorded as a revision without reassigning
                // Transform; at section 0 it is folded into the base placement; sections 1 to 99
                // leave the object unchanged.
                if (MainViewModel.ModelStatus.Section >= 100)
                {
                    AddRevision(newTransform);
                }
                else if (MainViewModel.ModelStatus.Section == 0)
                {
                    OriginalTransform3D = Transform3DHelper.CombineTransform(
                       OriginalTransform3D, newTransform);
                    Transform = GetFinalTransform3D();
                }
            }
        }

        /// <summary>
        /// A selected object ignores hover, so it keeps its selection colour while the pointer
        /// passes over it.
        /// </summary>
        protected void GalronexViewPort_VisualHover(object sender, VisualSelectedEventArgs e)
        {
            if (!IsSelected)
            {
                if (Equals(this, e.SelectedVisual))
                {
                    IsHover = true;
                    Paint();
                }
                else
                {
                    IsHover = false;
                    Paint();
                }
            }
        }

        public IEnumerable<GalronexVisual3D> AllVisuals
        {
            get { return MainWindow.MainViewModel.AllVisuals; }
        }

        /// <summary>
        /// Vertex count cached on first read; a later change of Content is not seen until this
        /// field is reset to null.
        /// </summary>
        public int? _totalpoints { get; set; }

        public int TotalPoints
        {
            get
            {
                if (_totalpoints == null)
                {
                    _totalpoints = Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count;
                }
                return _totalpoints.Value;
            }
        }

        /// <summary>
        /// Same caching as the total count, counting vertices that differ by Point3D value.
        /// </summary>
        public int? _distinctpoints { get; set; }

        public int DistinctPoints
        {
            get
            {
                if (_distinctpoints == null)
                {
                    _distinctpoints = Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Distinct().Count();
                }
                return _distinctpoints.Value;
            }
        }

        /// <summary>
        /// Every visual of the view model that shares this object's arch; ArchBrackets and
        /// ArchTeeth filter it by type.
        /// </summary>
        public IEnumerable<GalronexVisual3D> ArchObjects
        {
            get { return AllVisuals.Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch); }
        }

        public IEnumerable<BracketGalronexVisual3D> ArchBrackets
        {
            get { return ArchObjects.OfType<BracketGalronexVisual3D>(); }
        }

        public IEnumerable<ToothGalronexVisual3D> ArchTeeth
        {
            get { return ArchObjects.OfType<ToothGalronexVisual3D>(); }
        }

        /// <summary>
        /// Does nothing while the object is hidden or its arch is invisible. A set Material is
        /// cloned before its opacity changes, so the Material property keeps its own; without one a
        /// material is built from Color and Opacity. Front and back faces get the same material.
        /// </summary>
        public virtual void Paint()
        {
            if (!ShouldBeOnScreen)
                return;

            if (Content == null)
                return;

            if (Material != null)
            {
                var material = Material.Clone();
                material.ChangeOpacity(Opacity);
                if (Content != null && Content.ToGeometryModel3D() != null)
                {
                    Content.ToGeometryModel3D().Material = material;
                    Content.ToGeometryModel3D().BackMaterial = material;
                }

            }
            else
            {
                if (Content != null && Content.ToGeometryModel3D() != null)
                {
                    Content.ToGeometryModel3D().Material = MaterialHelper.CreateMaterial(Color, Opacity);
                    Content.ToGeometryModel3D().BackMaterial = Content.ToGeometryModel3D().Material;
                }
                
            }
        }

        /// <summary>
        /// Combines the current Transform of every tooth in the view model in list order into one
        /// matrix.
        /// </summary>
        public Matrix3D GetGlobalTransform3DGroup()
        {
            var transforms = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Select(p => p.Transform);

            var transformgroup = new Transform3DGroup();

            foreach (var transform in transforms)
            {
                transformgroup.Children.Add(transform);
            }

            return transformgroup.Value;
        }

        /// <summary>
        /// Bounds are cached per final matrix, so a transform seen before returns its stored
        /// rectangle without scanning the vertices again.
        /// </summary>
        public Rect3D GetBounds()
        {
            if (BoundsPerTransform.ContainsKey(GetFinalTransform3D().Value))
            {
                return BoundsPerTransform[GetFinalTransform3D().Value];
            }

            var rect = this.FindBounds2(GetFinalTransform3D(), Geometry.Positions.ToList());
            BoundsPerTransform.Add(GetFinalTransform3D().Value, rect);
            return rect;
        }

        public Dictionary<Matrix3D, Rect3D> BoundsPerTransform { get; set; }

        /// <summary>
        /// Upper arch gives +Y and any other arch −Y.
        /// </summary>
        public Vector3D GetOpositArchRayVectorInverted()
        {
            return ParentTheModel.Arch == Arches.Upper
                             ? new Vector3D(0, 1, 0)
                             : new Vector3D(0, -1, 0);
        }

        public bool IsHidden { get; set; }

        /// <summary>
        /// Every visual runs this handler, clearing its own selection flag and hiding or disabling
        /// each selection panel and gallery before repainting.
        /// </summary>
        public virtual void galronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
            IsSelected = false;
            MainWindow.ReviseSetupControl.Visibility = Visibility.Collapsed;
            MainWindow.SelectedToothBorder.Visibility = Visibility.Collapsed;
            MainWindow.SelectedAttachmentBorder.Visibility = Visibility.Collapsed;
            MainWindow.SelectedPonticBorder.Visibility = Visibility.Collapsed;
            MainWindow.SelectedGumBorder.Visibility = Visibility.Collapsed;
            MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Collapsed;

            MainWindow.ChangeToothSpeedButton.IsChecked = false;
            MainWindow.SetToothSpeed.Visibility = Visibility.Collapsed;

            MainWindow.SelectedToothViewsGrid.Visibility = Visibility.Collapsed;
            MainWindow.AttachmentsSelectToothTb.Visibility = Visibility.Visible;

            MainWindow.AttachmentGalleryGrid.IsEnabled = false;
            MainWindow.PrecisionCutsGalleryGrid.IsEnabled = false;
            MainWindow.BiteTurboGalleryGrid.IsEnabled = false;
            MainWindow.PowerRidgesGalleryGrid.IsEnabled = false;
            MainWindow.OtherAttachmentsSp.IsEnabled = false;
            MainWindow.Wheel.ToothSelected = false;

            Paint();
        }

        /// <summary>
        /// Moves this object to index 0 of its container; AddToFirst below moves it to the end.
        /// </summary>
        public void AddToLast()
        {
            MyContainer.Children.Remove(this);
            MyContainer.Children.Insert(0, this);
        }

        public void AddToFirst()
        {
            MyContainer.Children.Remove(this);
            MyContainer.Children.Add(this);
        }

        public bool SectionSimulationMode { get; set; }

        /// <summary>
        /// Runs on every visual for each selection: the root-unlink button is set for any
        /// selection, while the panel updates run only on the selected visual and every visual
        /// repaints at the end.
        /// </summary>
        public virtual void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            if (e.SelectedVisual is CbctRootVsiVisual)
            {
                // The unlink button shows only for a known role other than "Doctor" and only when
                // the selected root has a tooth.
                if (App.UserRole != null && App.UserRole != "Doctor")
                {
                    MainWindow.UnlinkRoot.Visibility =
                        (e.SelectedVisual as CbctRootVsiVisual).MyTooth == null ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                {
                    MainWindow.UnlinkRoot.Visibility = Visibility.Collapsed;
                }


            }

            if (Equals(e.SelectedVisual, this))
            {
                MainWindow.SelectedToothViewsGrid.Visibility = Visibility.Visible;
                MainWindow.Wheel.ToothSelected = true;
            }

            // Panel updates need expert mode; outside it only the views grid and wheel change.
            if (Equals(e.SelectedVisual, this) && MainWindow.Expert)
            {
                if (!(this is WirePlaneGalronexVisual3D))
                {
                    AddToLast();
                }

                // Movement panels appear only when the window allows movements.
                if (MainWindow.Expert && MainWindow.CanMakeMovements)
                {
                    MainWindow.ReviseSetupControl.Visibility = Visibility.Visible;

                    // Teeth and base objects always pass; other objects pass only outside aligner
                    // mode.
                    if (this is ToothGalronexVisual3D ||
                        (this is BaseGalronexVisual3D || !MainWindow.Aligner))
                    {

                        // By operator precedence this is (a tooth with an aligner that is a setup
                        // or has an objective) or (not in aligner mode).
                        if (this is ToothGalronexVisual3D && (this as ToothGalronexVisual3D).CurrentAligner != null &&
                            ((this as ToothGalronexVisual3D).CurrentAligner.IsSetup ||
                            (this as ToothGalronexVisual3D).CurrentAligner.Objective != null) || !MainWindow.Aligner)
                        {
                            MainWindow.SelectedToothBorder.Visibility = Visibility.Visible;
                            MainWindow.AttachmentsSelectToothTb.Visibility = Visibility.Collapsed;
                            MainWindow.SelectedGumBorder.Visibility = Visibility.Collapsed;
                            MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Collapsed;
                        }

                        // Applies only when a tooth is loaded and the first tooth has a
                        // CurrentAligner.
                        if (MainWindow.Aligner && this is BaseGalronexVisual3D && AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault() != null && AllVisuals.OfType<ToothGalronexVisual3D>().First().CurrentAligner != null && AllVisuals.OfType<ToothGalronexVisual3D>().First().CurrentAligner.IsSetup)
                        {
                            // For a base object in aligner setup mode the tooth panel is swapped
                            // for the gum panel.
                            MainWindow.SelectedToothBorder.Visibility = Visibility.Collapsed;
                            MainWindow.AttachmentsSelectToothTb.Visibility = Visibility.Collapsed;

                            // Shows the gum panel only when all three portal and role conditions
                            // pass. A null role passes the weltera check but fails the eldevan
                            // one.
                            if (App.UserId != "doctor@portal.example")
                            {
                                // Portal and role checks decide whether the gum panel appears.
                                if (App.Portal != "weltera" || (App.UserRole != null && App.UserRole != "Doctor"))
                                {
                                    if (App.Portal != "eldevan" || (App.UserRole != null && App.SpecialtyRole != "GP"))
                                    {
                                        MainWindow.SelectedGumBorder.Visibility = Visibility.Visible;
                                    }

                                }
                            }

                            MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Collapsed;
                        }

                        // Attachment galleries become usable whenever the outer type check passes.
                        MainWindow.AttachmentGalleryGrid.IsEnabled = true;
                        MainWindow.PrecisionCutsGalleryGrid.IsEnabled = true;
                        MainWindow.BiteTurboGalleryGrid.IsEnabled = true;
                        MainWindow.PowerRidgesGalleryGrid.IsEnabled = true;
                        MainWindow.OtherAttachmentsSp.IsEnabled = true;
                    }
                    else
                    {
                        // Other objects in aligner mode get the tooth controls cleared and
                        // galleries disabled.
                        MainWindow.SelectedToothBorder.Visibility = Visibility.Collapsed;
                        MainWindow.SelectedGumBorder.Visibility = Visibility.Collapsed;
                        MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Collapsed;

                        MainWindow.ChangeToothSpeedButton.IsChecked = false;
                        MainWindow.SetToothSpeed.Visibility = Visibility.Collapsed;
                        MainWindow.Wheel.ToothSelected = false;

                        MainWindow.AttachmentGalleryGrid.IsEnabled = false;
                        MainWindow.PrecisionCutsGalleryGrid.IsEnabled = false;
                        MainWindow.BiteTurboGalleryGrid.IsEnabled = false;
                        MainWindow.PowerRidgesGalleryGrid.IsEnabled = false;
                        MainWindow.OtherAttachmentsSp.IsEnabled = false;
                        MainWindow.AttachmentsSelectToothTb.Visibility = Visibility.Visible;
                    }
                }


                // Either a tooth whose bracket is removed or a removed bracket itself offers the
                // undo caption.
                if (this is ToothGalronexVisual3D && (this as ToothGalronexVisual3D).MyBracket != null && (this as ToothGalronexVisual3D).MyBracket.Removed
                     ||
                    this is BracketGalronexVisual3D && ((BracketGalronexVisual3D)this).Removed)
                {
                    MainWindow.ReviseSetupControl.RemoveBracketBn.Text = "Undo Remove Bracket";
                }
                else
                {
                    MainWindow.ReviseSetupControl.RemoveBracketBn.Text = "Remove Bracket";

                }

                // A bracket follows its tooth's extracted state.
                if (this is ToothGalronexVisual3D && (this as ToothGalronexVisual3D).Extracted ||
                    this is BracketGalronexVisual3D && (this as BracketGalronexVisual3D).MyTooth != null && (this as BracketGalronexVisual3D).MyTooth.Extracted)
                {
                    MainWindow.ReviseSetupControl.ExtractToothBn.Text = MainWindow.FindResource("UndoExtractTooth").ToString();
                    MainWindow.ExtractToothButton.Tag = MainWindow.FindResource("UndoExtractTooth").ToString();
                }
                else
                {
                    MainWindow.ReviseSetupControl.ExtractToothBn.Text = MainWindow.FindResource("ExtractTooth").ToString();
                    MainWindow.ExtractToothButton.Tag = MainWindow.FindResource("ExtractTooth").ToString();
                }

                // Shown only for a tooth with attachments.
                if (this is ToothGalronexVisual3D && (this as ToothGalronexVisual3D).MyAttachments.Count() > 0)
                {
                    MainWindow.RemoveAttachmentsBn.Visibility = Visibility.Visible;
                }
                else
                {
                    MainWindow.RemoveAttachmentsBn.Visibility = Visibility.Collapsed;
                }

                // Hidden for a tooth without a bracket or an extracted tooth; shown for other
                // objects.
                if ((this is ToothGalronexVisual3D && (this as ToothGalronexVisual3D).MyBracket == null) ||
                    this is ToothGalronexVisual3D && (this as ToothGalronexVisual3D).Extracted)
                {
                    MainWindow.ReviseSetupControl.RemoveBracketBn.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MainWindow.ReviseSetupControl.RemoveBracketBn.Visibility = Visibility.Visible;
                }

                // With several selected objects the bracket and extraction controls are hidden,
                // whatever the checks above set.
                if (AllVisuals.Count(p => p.IsSelected) > 1)
                {
                    MainWindow.ReviseSetupControl.RemoveBracketBn.Visibility = Visibility.Collapsed;
                    MainWindow.ReviseSetupControl.ExtractToothPanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MainWindow.ReviseSetupControl.ExtractToothPanel.Visibility = Visibility.Visible;
                }
            }
            Paint();
        }



        public void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {

        }

        public void ShowOptions()
        {
        }

        public void HideOptions()
        {
        }

        /// <summary>
        /// False when the object is hidden or its arch opacity is below 0.0001; e.g. a lower
        /// opacity of 0.00005 hides every lower-arch object.
        /// </summary>
        public virtual bool ShouldBeOnScreen
        {
            get
            {
                var toReturn = true;
                if (ParentTheModel.Arch == Arches.Lower && MainViewModel.LowerOpacity < 0.0001)
                {
                    toReturn = false;
                }
                if (ParentTheModel.Arch == Arches.Upper && MainViewModel.UpperOpacity < 0.0001)
                {
                    toReturn = false;
                }

                return toReturn && IsHidden == false;
            }

        }

        public event EventHandler<EventArgs> TransformUpdated;

        protected virtual void OnTransformUpdated()
        {
            EventHandler<EventArgs> handler = TransformUpdated;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-applies the transform and raises TransformUpdated, then reconciles container
        /// membership with ShouldBeOnScreen, and paints only when the object should be shown.
        /// </summary>
        public virtual void Show()
        {
            if (GalronexViewPort.GalronexContextMenu.GetMenuItem("Show Doctor's Transformations").IsChecked)
            {
                ShowPreviousTransformations_Checked(this, new RoutedEventArgs());

            }

            Transform = GetFinalTransform3D();
            OnTransformUpdated();
            if (ShouldBeOnScreen && !OnScreen)
            {
                MyContainer.Children.Add(this);
            }
            else if (!ShouldBeOnScreen && OnScreen)
            {
                // Cutting is switched off during the removal and restored to its earlier state
                // afterwards.
                var enabled = MainWindow.cuttingGroup.IsEnabled;
                MainWindow.cuttingGroup.IsEnabled = false;
                MyContainer.Children.Remove(this);
                MainWindow.cuttingGroup.IsEnabled = enabled;
                if (this is ToothGalronexVisual3D)
                {
                    ((this as ToothGalronexVisual3D)).RemoveManipulator();
                }
            }

            if (ShouldBeOnScreen)
                Paint();
        }

        #region IListable Members
        public MainViewModel MainViewModel { get; set; }
        #endregion

        #region ISelectable Members


        /// <summary>
        /// Removes the object from its container and drops the parent model from the file list. The
        /// Contains checks let several objects of one model dispose without removing it twice.
        /// </summary>
        public virtual void Dispose()
        {
            if (MyContainer.Children.Contains(this))
            {
                MyContainer.Children.Remove(this);
            }

            if (MainViewModel.FileList.Models.Contains(ParentTheModel))
            {
                MainViewModel.FileList.Models.Remove(ParentTheModel);
            }
            GalronexViewPort.SingleObject.Checked -= SingleObject_Checked;
            GalronexViewPort.SingleObject.Unchecked -= SingleObject_Unchecked;
            GalronexViewPort.VisualSelected -= GalronexViewPort_VisualSelected;
            GalronexViewPort.AllDeselected -= galronexViewPort_AllDeselected;
            GalronexViewPort.VisualHover -= GalronexViewPort_VisualHover;
            GalronexViewPort.KeyDown -= GalronexViewPort_KeyDown;
            GalronexViewPort.MouseLeftButtonDown -= GalronexViewPortOnMouseLeftButtonDown;
            MainWindow.MainViewModel.OpacityChanged -= MainViewModel_OpacityChanged;
            GalronexViewPort.InvisibleModeChanged -= GalronexViewPort_InvisibleModeChanged;
            MainWindow.ReviseSetupControl.TransformClick -= ReviseSetupControl_TransformClick;
            MainWindow.ReviseSetupControl.ResetTransformations -= ReviseSetupControl_ResetTransformations;
            MainWindow.ReviseSetupControl.UndoTransformationClick -= ReviseSetupControl_UndoTransformationClick;
        }
        #endregion

        protected void OnRevisionReset()
        {
            EventHandler<EventArgs> handler = RevisionReset;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #region Clicavel Members

        void ISelectable.SingleObject_Checked(object sender, RoutedEventArgs e)
        {
        }

        void ISelectable.SingleObject_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        #endregion
        #region IId Members

        public string ObjectId { get; set; }

        public string ObjectName { get; set; }

        #endregion
        /// <summary>
        /// Takes the ALB file's ObjectId when one exists; otherwise keeps the generated id.
        /// </summary>
        public virtual void UpdateMyObject(List<GalronexVisual3D> visuals = null)
        {

            if (ParentTheModel.ALBFile != null && ParentTheModel.ALBFile.ObjectId != null)
            {
                ObjectId = ParentTheModel.ALBFile.ObjectId;
            }
        }

        public ModelVisual3D Model
        {
            get { return this; }
        }

        public Transform3D PreTreatmentTransform3D { get; set; }

        public double Transparency
        {
            get { return Opacity; }
        }

        /// <summary>
        /// Always identity, unlike GetFinalTransform3D.
        /// </summary>
        public Transform3D GetFinalTransform()
        {
            return Transform3D.Identity;
        }

        /// <summary>
        /// Assigns a clone, so later changes to the returned transform do not reach Transform.
        /// </summary>
        public void UpdateTransform()
        {
            Transform = GetFinalTransform3D().Clone();
        }

        public void OnRevisionTransformed(EventArgs e)
        {
            EventHandler<EventArgs> handler = RevisionTransformed;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Builds an id from the content bounds centre in invariant culture, e.g. a centre at (1,
        /// 2, 3) gives "CENTER1,2,3". It returns an empty string when there is no content or any
        /// exception occurs.
        /// </summary>
        public string GetGeometryId()
        {
            try
            {
                if (Content == null)
                {
                    return "";
                }
                return "CENTER" + (Content.Bounds.GetCenter().ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                return "";
            }

        }
    }
}

/*
 * Places a movable marker on a dental base mesh in a WPF 3D viewport and builds a row of solid 3D
 * letters, the tag, along the base's outline at that spot. The constructor hooks the viewport's
 * mouse events. While the viewport reports this marker as its DownVisual, mouse moves drag it
 * across the base surface. A button release on the marker snaps it to the nearest base vertex,
 * builds the tag text and calls Update. Update slices the base with a horizontal plane, walks the
 * outline to get one point per character and adds each letter as a child, turned to the surface
 * normal. Show is the shared refresh: it copies FinalTransform3D into Transform, the frame that
 * all letter children are placed in.
 */
using GarroLix.Tools;
using TorviLio;
using Text3D;
using GarroTor;
using GarroTor.Portals;
using DalreMex.Modeling;
using DalreMex.Modifications;
using DalreMex.Extensions;
using System;
using System.Linq;
using System.Collections.Generic;
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows;
using geometry3Sharp.math;
using g3;
using Control = System.Windows.Controls.Control;

namespace DalreMex.Aligners
{
    /// <summary>
    /// Point marker that places a text tag on a base
    /// </summary>
    public class PointMarkerTagBaseVsiVisual : VsiVisual, ISelectable, IClickable, IListable, IPaintable, IShowable, IHoverAction, ITransformable
    {
        /// <summary>
        /// The logger
        /// </summary>
        static GalronexLog _logger = GalronexLog.Instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="PointMarkerTagBaseVsiVisual"/> class.
        /// </summary>
        /// <param name="baseGalronex">The base galronex.</param>
        /// <param name="galronexViewPort">The galronex view port.</param>
        /// <param name="content">The content.</param>
        public PointMarkerTagBaseVsiVisual(BaseGalronexVisual3D baseGalronex, GalronexViewPort galronexViewPort, Model3D content)
            : base(galronexViewPort, baseGalronex, content)
        {
            // Both transforms start as identity, so the marker sits at its content's own position
            // until the first drag or Update sets a translation.
            Transform = Transform3D.Identity;
            FinalTransform3D = Transform3D.Identity;
            BaseGalronex = baseGalronex;
            // Captures the base class's center of the marker content; every later translation is
            // measured from this point.
            Center = base.Center;
            galronexViewPort.MouseMove += PointMarker_MouseMove;
            // With inverted mouse buttons the left button release places the tag instead of the
            // right one.
            if (baseGalronex.MainWindow._portalConfig.MouseButtonsInverted)
            {
                galronexViewPort.MouseLeftButtonUp += PointMarker_MouseRightButtonUp;
            }
            else
            {
                galronexViewPort.MouseRightButtonUp += PointMarker_MouseRightButtonUp;
            }

            IsHidden = false;
            // -1 means no base vertex is chosen yet; Update reads the vertex at MeshIndex, so
            // MeshIdFromPosition has to run before it.
            MeshIndex = -1;
        }

        /// <summary>
        /// PointMarker_MouseMove
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void PointMarker_MouseMove(object sender, MouseEventArgs e)
        {
            // Dragging only happens while the viewport reports this marker as its DownVisual;
            // other mouse moves are ignored.
            if (GalronexViewPort.DownVisual == this)
            {
                Point3D point;
                DependencyObject visual;
                Vector3D normal;
                RayMeshGeometry3DHitTestResult ray3D;
                int visualHit;

                // Retrieve the 3D point under the mouse.
                Viewport3DHelper.FindNearest<BaseGalronexVisual3D>(GalronexViewPort.Viewport, e.GetPosition(GalronexViewPort), out point, out normal, out visual, out ray3D, out visualHit);
                double yCut = BaseGalronex.CutPoint.Value.Y;

                // Rejects a miss, which comes back as the default (0,0,0) point, any hit on
                // something other than a base, and hits too close to the cut height. Lower arch:
                // with yCut 10, Y 10.5 is rejected and Y 11 accepted. Upper arch: the point must
                // be at or below yCut - 1.
                if (point == new Point3D() || !(visual is BaseGalronexVisual3D) || (BaseGalronex.ParentTheModel.Arch == Arches.Lower ? yCut + 1 > point.Y : yCut - 1 < point.Y))
                {
                    return;
                }

                // Drops the letters of any earlier tag so they don't stay behind while the marker
                // moves.
                Children.Clear();
                CurrentPosition = point;
                // Offset from Center to the hit point, so content built around Center lands on it;
                // Center (1,2,3) and hit (4,6,3) give a translation of (3,4,0).
                FinalTransform3D = new TranslateTransform3D(CurrentPosition.X - Center.X, CurrentPosition.Y - Center.Y, CurrentPosition.Z - Center.Z);

                Show();
            }
        }

        /// <summary>
        /// PointMarker_MouseRightButtonUp
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void PointMarker_MouseRightButtonUp(object sender, MouseEventArgs e)
        {
            Point3D point;
            DependencyObject visual;
            Vector3D normal;
            RayMeshGeometry3DHitTestResult ray3D;
            int visualHit;

            // The hit test only considers marker visuals, and the check below keeps the rest of
            // this handler to the marker that was actually released on.
            Viewport3DHelper.FindNearest<PointMarkerTagBaseVsiVisual>(this.GalronexViewPort.Viewport, e.GetPosition(this.GalronexViewPort), out point, out normal, out visual, out ray3D, out visualHit);
            try
            {
                if (visual == this)
                {
                    Children.Clear();
                    // Snaps the marker to the nearest base vertex, which sets MeshIndex and the
                    // base's TagBaseIndex before Update reads them.
                    MeshIdFromPosition();

                    // Name pattern for base point marker
                    var alignerNumber = string.Format("{0}-{1}00", TorviLio.Utils.GetOrderPublicId(BaseGalronex.MainWindow.caseid), BaseGalronex.ParentTheModel.Arch.ToString()[0]);

                    if (BaseGalronex.MainWindow._portalConfig.Fixture == PortalFixture.AlrovanFixture)
                    {
                        string alrovanId = BaseGalronex.MainWindow._portalConfig.AlrovanId;
                    }
                    else if (BaseGalronex.MainWindow._portalConfig.Fixture == PortalFixture.WelteraFixture)
                    {
                        string nuvolaid = BaseGalronex.MainWindow._portalConfig.WelteraId;
                    }

                    // When a tag pattern is configured, its FileName replaces the default "{public
                    // id}-{arch initial}00" text, with the kind "Aligner", number "00" and
                    // extension "stl" fixed.
                    if (!string.IsNullOrEmpty(BaseGalronex.MainWindow._portalConfig.GumTagPatern))
                    {
                        alignerNumber = GarroTors.ParseAlignerNamePattern(
                            TorviLio.Utils.GetOrderPublicId(BaseGalronex.MainWindow.caseid),
                            BaseGalronex.MainWindow._portalConfig.OrderReferenceNumber,
                            BaseGalronex.MainWindow._portalConfig.GumTagPatern,
                            "Aligner",
                            "00",
                            BaseGalronex.ParentTheModel.Arch,
                            "stl",
                            BaseGalronex.MainWindow._portalConfig.DoctorName,
                            BaseGalronex.MainWindow.PatientName
                            ).FileName;
                    }
                    // Letter height comes from the configured gum text size; each gap between
                    // letters is 0.01.
                    Update(alignerNumber, BaseGalronex.MainWindow._portalConfig.GumTextSize, 0.01, BaseGalronex.MainWindow._portalConfig.Fixture == PortalFixture.OOT);
                }
            }
            catch (Exception ex)
            {
                // A failure here is only written to the console, and Children may already be empty
                // by then.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns the current value of Transform
        /// </summary>
        public Transform3D FinalTransform3D { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value><c>true</c> if this instance is selected; otherwise, <c>false</c>.</value>
        public bool IsSelected { get; set; }

        GalronexContextMenu _galronexContextMenu;

        public GalronexContextMenu GalronexContextMenu { get { return _galronexContextMenu; } set { _galronexContextMenu = value; } }


        /// <summary>
        /// Set by ChangeHover and read each time Material is built.
        /// </summary>
        public Color Color { get; set; }


        public double Opacity
        {
            get { return 1; }
        }

        /// <summary>
        /// Gets the base galronex.
        /// </summary>
        /// <value>The base galronex.</value>
        public BaseGalronexVisual3D BaseGalronex { get; }

        /// <summary>
        /// Gets or sets the center.
        /// </summary>
        /// <value>The center.</value>
        public Point3D Center { get; set; }
        /// <summary>
        /// Vertex index into the base's ModifiedModel mesh, or -1 before a vertex is chosen.
        /// </summary>
        public int MeshIndex { get; set; }

        /// <summary>
        /// Set from the hit point while dragging; Update replaces it with the snapped vertex
        /// position.
        /// </summary>
        public Point3D CurrentPosition { get; set; }
        /// <summary>
        ///Gets the aligner upper or lower arch.
        /// </summary>
        /// <value>The arch.</value>
        public override Arches Arch
        {
            get { return BaseGalronex.ParentTheModel.Arch; }
        }

        public Transform3D PreTreatmentTransform3D { get; set; }

        /// <summary>
        /// Gets a value indicating whether [manipulator should be on screen].
        /// </summary>
        /// <value><c>true</c> if [manipulator should be on screen]; otherwise, <c>false</c>.</value>
        bool ManipulatorShouldBeOnScreen
        {
            // True only when the marker is selected and the main window currently allows
            // movements.
            get { return IsSelected && GalronexViewPort.MainWindow.CanMakeMovements; }
        }

        /// <summary>
        /// Gets or sets the material.
        /// </summary>
        /// <value>The material.</value>
        public Material Material
        {
            get
            {
                // Builds a new material from Color on each read, and the setter discards its
                // value, so changing Color is the only way to change the material.
                return MaterialHelper.CreateMaterial(new SolidColorBrush(Color), 0);
            }
            set { return; }
        }

        public bool IsHover { get; set; }


        /// <summary>
        /// Gets a value indicating whether this instance should be on screen.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance should be on screen; otherwise, <c>false</c>.
        /// </value>
        public bool ShouldBeOnScreen
        {
            get
            {
                // Hidden wins over everything else. Otherwise the marker is off screen when the
                // opacity of its own arch is zero or below.
                if (IsHidden)
                {
                    return false;
                }
                bool toReturn = true;
                if (Arch == Arches.Lower && GalronexViewPort.MainWindow.MainViewModel.LowerOpacity <= 0)
                {
                    toReturn = false;
                }
                if (Arch == Arches.Upper && GalronexViewPort.MainWindow.MainViewModel.UpperOpacity <= 0)
                {
                    toReturn = false;
                }
                return toReturn;
            }
        }

        /// <summary>
        /// GalronexViewPort_AllDeselected
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        public void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
            IsSelected = false;

            // Refreshes so the visual reflects the cleared selection.
            Show();
        }

        /// <summary>
        /// GalronexViewPort_VisualSelected
        /// </summary>
        /// <param name="sender">The object that is sending this information</param>
        /// <param name="e">The event argument</param>
        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            Show();
        }

        /// <summary>
        /// HideOptions
        /// </summary>
        public void HideOptions()
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is hidden.
        /// </summary>
        /// <value><c>true</c> if this instance is hidden; otherwise, <c>false</c>.</value>
        public bool IsHidden { get; set; }

        /// <summary>
        /// Shows this visual on the screen
        /// </summary>
        public void Show()
        {
            // Order matters: the visual is added first, then FinalTransform3D is copied into
            // Transform and the visual is painted. When the marker should not be shown it is
            // removed instead.
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();
                UpdateTranslateManipulatos();
                UpdateTransform();
                Paint();
            }
            else
            {
                RemoveFromScreen();
            }
        }

        /// <summary>
        /// GetFinalTransform
        /// </summary>
        public Transform3D GetFinalTransform()
        {
            // Returns a clone so callers can't change the stored FinalTransform3D through the
            // returned object.
            return FinalTransform3D.Clone();
        }

        /// <summary>
        /// UpdateTransform
        /// </summary>
        public void UpdateTransform()
        {
            Transform = GetFinalTransform().Clone();
        }

        /// <summary>
        /// Updates the translate manipulatos.
        /// </summary>
        private void UpdateTranslateManipulatos()
        {
        }

        public void SingleObject_Checked(object sender, RoutedEventArgs e)
        {
        }

        public void SingleObject_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        public void ChangeHover(bool hover)
        {
            // Only sets Color; the change shows once Material is read again.
            if (hover)
            {
                Color = Colors.Red;
            }
            else
            {
                Color = Colors.Blue;
            }
        }

        /// <summary>
        /// Linear scan over every vertex of the base mesh for the one closest to CurrentPosition.
        /// The strict &lt; keeps the first of several equally close vertices. On a mesh with no
        /// vertices MeshIndex keeps its old value.
        /// </summary>
        public void MeshIdFromPosition()
        {
            double minDistance = double.MaxValue;
            // Looks the base up by this marker's ObjectId; First throws if no base has that key.
            var model = BaseGalronex.MainViewModel.MainModelManager.Bases.Where(p => p.Key == BaseGalronex.ObjectId).First().Value;
            foreach (int i in ((DMesh3)model.ModifiedModel).VertexIndices())
            {
                var position = ((DMesh3)model.ModifiedModel).GetVertex(i);
                Point3D p = new Point3D { X = position.x, Y = position.y, Z = position.z };
                double distance = CurrentPosition.DistanceTo(p);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    MeshIndex = i;
                }
            }
            // Publishes the chosen vertex to the base.
            BaseGalronex.TagBaseIndex = MeshIndex;
            return;

        }

        public void Update(string text, double text_size, double spacing, bool manipulator = true)
        {
            var model = BaseGalronex.MainViewModel.MainModelManager.Bases.Where(p => p.Key == BaseGalronex.ObjectId).First().Value;
            var vertex = (((DMesh3)model.ModifiedModel).GetVertex(MeshIndex));
            var position = new Point3D { X = vertex.x, Y = vertex.y, Z = vertex.z };
            CurrentPosition = position;
            // Same Center-relative translation as in dragging, now to the snapped vertex, so the
            // marker and the letters share one frame.
            FinalTransform3D = new TranslateTransform3D(position.X - Center.X, position.Y - Center.Y, position.Z - Center.Z);

            Show();

            // Safety boxes are recomputed before the arch's box is read; only its Min x and z are
            // used to anchor the plane.
            BaseGalronex.MainViewModel.MainModelManager.ComputeSafetyBoxs();
            var safetyBox = BaseGalronex.ParentTheModel.Arch == Arches.Upper ? BaseGalronex.MainViewModel.MainModelManager.UpperSafetyBox : BaseGalronex.MainViewModel.MainModelManager.LowerSafetyBox;
            Vector3d min, other, pointPlusY;

            // All three points share y = vertex.y, so the plane is horizontal (normal along Y)
            // through the tag vertex; the 0.5 offsets only give it two directions.
            min = new Vector3d(safetyBox.Min.x, vertex.y + 0d, safetyBox.Min.z);
            other = new Vector3d(min.x + 0.5, min.y, min.z);
            pointPlusY = new Vector3d(min.x, min.y, min.z + 0.5);

            Plane3d plane = new Plane3d(min, other, pointPlusY);

            var mm = new DMesh3Splitteable((DMesh3)model.ModifiedModel, true);
            MeshNormals.QuickCompute(mm);
            mm.ResetInternalData();

            // Cuts the base copy with that plane, giving the closed outlines of the base at the
            // tag height.
            PolygonCollection intersection = MeshUtil.MeshPlaneIntersection(mm, plane, 1);


            if (intersection.Polygons.Count > 0)
            {
                BaseGalronex.TagBaseIndex = MeshIndex;
                // The outline with the most vertices is used, and the walk starts at its vertex
                // closest to the tag vertex.
                var polygon = intersection.Polygons.OrderByDescending(q => q.VertexCount).FirstOrDefault();
                int vertexindex = polygon.NearVertex(vertex);
                // Total tag length is n letters plus n-1 gaps; "A12-U00" at size 2 gives 7*2 +
                // 6*0.01 = 14.06, so each side of the start needs 7.03.
                double text_lenght = (double)text.Length * text_size + ((text.Length - 1) * spacing);
                List<Vector3d> textPoints = new List<Vector3d>();
                double acumDist = 0;
                List<int> line = new List<int>();
                int i = vertexindex;
                // Forward walk, adding outline indices until the summed edge lengths reach half
                // the tag length. The modulo wraps past the last vertex of the closed outline, and
                // the index after the loop adds the end point.
                while (acumDist < text_lenght / 2)
                {
                    line.Add(i % polygon.VertexCount);
                    acumDist += polygon.Vertices[i % polygon.VertexCount].Distance(polygon.Next(i % polygon.VertexCount));
                    i++;
                }
                line.Add(i % polygon.VertexCount);
                acumDist = 0;
                i = vertexindex;
                // Backward walk from the same start; the first pass skips the insert because the
                // start is already in line, and index 0 wraps to VertexCount-1. The result is one
                // path roughly centred on the start vertex.
                while (acumDist < text_lenght / 2)
                {
                    if (acumDist != 0)
                    {
                        line.Insert(0, i % polygon.VertexCount);
                    }
                    acumDist += polygon.Vertices[i % polygon.VertexCount].Distance(polygon.Previous(i % polygon.VertexCount));
                    i = i == 0 ? polygon.VertexCount - 1 : i - 1;
                }
                line.Insert(0, i % polygon.VertexCount);
                // Lower arch tags run the other way along the outline.
                if (BaseGalronex.ParentTheModel.Arch == Arches.Lower)//for mirror the text
                {
                    line.Reverse();
                }
                double tempdist;
                int vertexLinkIndex = 0;
                int vertexTextIndex = 0;

                // The first letter sits on the first vertex of the path; each later letter is one
                // letter-plus-gap step further along.
                textPoints.Add(polygon.Vertices[line[vertexLinkIndex]]);
                tempdist = 0;
                vertexTextIndex++;
                while (vertexTextIndex < text.Length)
                {
                    try
                    {
                        Vector3d vertex0;
                        Vector3d vertex1;
                        double temptempdist = 0;
                        // Advances whole segments until the step length is reached; temptempdist
                        // holds the length before the last segment. With step 2.01 and segments
                        // 1.5 then 1.0, temptempdist ends at 1.5 and tempdist at 2.5.
                        while ((tempdist < text_size + spacing) && vertexLinkIndex < line.Count - 1)
                        {
                            vertex0 = polygon.Vertices[line[vertexLinkIndex]]; vertex1 = polygon.Vertices[line[vertexLinkIndex + 1]];
                            double linedist = vertex0.Distance(vertex1);
                            temptempdist = tempdist;
                            tempdist += linedist;
                            vertexLinkIndex++;
                        }
                        // valueBetween is the part of one letter step still missing at the start
                        // of the last segment; divided by that segment's length it is the Lerp fraction.
                        double valueBetween = text_size + spacing - temptempdist;//value to put the vertex left so the letter has a correct beginning
                        // winner and loser are the ends of the segment that crossed the step; in
                        // the trace, 0.51 / 1.0 places the letter 0.51 along it.
                        var winner = polygon.Vertices[line[vertexLinkIndex - 1]];
                        Vector3d loser = polygon.Vertices[line[vertexLinkIndex]];
                        vertex0 = Vector3d.Lerp(winner, loser, valueBetween / winner.Distance(loser));
                        textPoints.Add(vertex0);
                        // The rest of that segment (0.49 in the trace) counts toward the next
                        // letter's step.
                        tempdist = loser.Distance(vertex0);
                        vertexTextIndex++;
                    }
                    catch (Exception ex)
                    {
                        // Any error stops letter placement, leaving fewer points than characters.
                        Console.WriteLine(ex.Message);
                        break;
                    }

                }

                // AABB tree over the sliced copy, used to find the triangle nearest each letter
                // point.
                DMeshAABBTree3 dmt = new DMeshAABBTree3((DMesh3)mm, true);
                // Letters are added only when every character received a point; otherwise the tag
                // gets no letters.
                if (textPoints.Count == text.Length)
                {
                    for (int i2 = 0; i2 < textPoints.Count; i2++)
                    {
                        MeshBuilder _hoverBuilder = new MeshBuilder();
                        _hoverBuilder.AddEllipsoid(FinalTransform3D.Inverse.Transform(textPoints[i2].ToPoint3D()), 0.25, 0.25, 0.25, 20, 10);
                        _hoverBuilder.ToModelVisual3D(Materials.Blue);
                        // The normal of the nearest triangle is the direction the letter will
                        // face.
                        int texttriangle = dmt.FindNearestTriangle(textPoints[i2], double.MaxValue);
                        Vector3d textnormal = new Vector3d(((DMesh3)mm).GetTriNormal(texttriangle));
                        var pointNormal = FinalTransform3D.Inverse.Transform(textPoints[i2].ToPoint3D()) + 4 * textnormal.ToVector3D();
                        MeshBuilder _hoverBuilder2 = new MeshBuilder();
                        _hoverBuilder2.AddArrow(FinalTransform3D.Inverse.Transform(textPoints[i2].ToPoint3D()), pointNormal, 0.2, 3);
                        _hoverBuilder2.ToModelVisual3D(Materials.Red);
                        AddTextToTag(text[i2], text_size, textPoints[i2], textnormal);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one letter mesh and scales it so its height equals size_text; depth is scaled by
        /// 1.2. A glyph 100 high at size 2 is scaled by 0.02 in X and Y. '-' and '_' use fixed
        /// reference heights of 45 and 55 instead of their own bounds, and '_' is also halved in X.
        /// </summary>
        private void AddTextToTag(char text, double size_text, Vector3d p, Vector3d n)
        {
            var options = new WriteOptions();
            options.bWriteBinary = true;
            try
            {
                var createSolidText = new SolidTextGenerator();
                createSolidText.UseOCRBFontFamily();
                createSolidText.Text = text.ToString();
                createSolidText.Depth = 1.0;
                createSolidText.Size = 132;

                createSolidText.GenerateText();
                DMesh3 textMesh = createSolidText.GetMesh();
                var bounds = BoundsUtil.Bounds(textMesh);
                var currentSize = bounds.Height;
                var newsize = new Vector3d((size_text / currentSize) * 1, (size_text / currentSize) * 1, 1.2);
                if (text == '-')
                {
                    currentSize = 45;
                    newsize = new Vector3d((size_text / currentSize) * 1, (size_text / currentSize) * 1, 1.2);
                }
                if (text == '_')
                {
                    currentSize = 55;
                    newsize = new Vector3d((size_text / currentSize) * 0.5, (size_text / currentSize) * 1, 1.2);
                }

                MeshTransforms.Scale(textMesh, newsize, bounds.Center);
                bounds = BoundsUtil.Bounds(textMesh);
                // Centres the scaled letter on the origin so the rotations below turn it about its
                // own middle.
                MeshTransforms.Translate(textMesh, -bounds.Center);
                bounds = BoundsUtil.Bounds(textMesh);

                if (BaseGalronex.ParentTheModel.Arch == Arches.Upper)
                {
                    double pi = Math.PI;

                    // Upper arch letters are turned 180 degrees about Z (180*pi/180 = pi) about
                    // the letter's centre.
                    var rot = new Quaterniond(new Vector3d(0, 0, 1), 180 * pi / 180);
                    MeshTransforms.Rotate(textMesh, bounds.Center, rot);

                }
                var textmeshvisual = new GeometryModel3D(textMesh.DMesh3ToGeometry3D(), Materials.Gold).ToModelVisual3D();
                var normal = new Vector3D(0, 0, 1);
                // The letter's +Z direction is passed through the marker's current Transform and
                // then compared with the surface normal n.
                normal = Transform.Transform(normal);
                Vector3d newNormal = new Vector3d(normal.X, normal.Y, normal.Z);
                double angleRadians = (float)Math.Acos(n.Normalized.Dot(newNormal.Normalized));
                double angleRadians2 = MathUtil.AngleBetween2Vectors_1(n, newNormal);
                // Rotating about n × newNormal by the negative of the angle between them turns the
                // letter's face onto n.
                Vector3d planeRot = n.Normalized.Cross(newNormal.Normalized);
                planeRot.Normalize();
                var rotationA = geometry3Sharp.math.MatrixTransform.rotate((float)(-angleRadians2), new Vector3f(planeRot.x, planeRot.y, planeRot.z));
                var rotTrans3D = new MatrixTransform3D(new Matrix3D(
                    rotationA[0, 0], rotationA[0, 1], rotationA[0, 2], rotationA[0, 3],
                    rotationA[1, 0], rotationA[1, 1], rotationA[1, 2], rotationA[1, 3],
                    rotationA[2, 0], rotationA[2, 1], rotationA[2, 2], rotationA[2, 3],
                    rotationA[3, 0], rotationA[3, 1], rotationA[3, 2], rotationA[3, 3]));
                // Rotation is combined first and translation second, so the letter turns in place
                // before it moves.
                textmeshvisual.Transform = Transform3DHelper.CombineTransform(textmeshvisual.Transform, rotTrans3D);
                // The target point is mapped through the inverse of FinalTransform3D, because the
                // letter is a child of this visual, whose Transform is FinalTransform3D.
                Vector3d transVector = FinalTransform3D.Inverse.Transform(p.ToPoint3D()).ToVector3d();
                textmeshvisual.Transform = Transform3DHelper.CombineTransform(textmeshvisual.Transform, new TranslateTransform3D(new Vector3D(transVector.x, transVector.y, transVector.z))
                );
                Children.Add(textmeshvisual);

            }
            catch (Exception ex)
            {
                // A failing letter is only logged, and the remaining letters are still added.
                _logger.LogException("MainViewModel => GetTag", ex);
            }
        }
    }
}

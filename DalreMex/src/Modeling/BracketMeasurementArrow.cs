/*
 * Shows a measurement arrow in a 3D viewport as a red tube between two points, with turquoise
 * cones as heads, and rebuilds it when it is hovered or moved. The constructor builds the geometry
 * and subscribes to the viewport's mouse events. A mouse down while Hover is true selects the
 * arrow and records the nearest 3D point, and a mouse up clears the selection. RefreshTube
 * rebuilds the tube and cones from the current tube endpoints, and the bar-updated handler uses it
 * to shift the arrow to a new Z height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    public class BracketMeasurementArrow : ModelVisual3D
    {
        public event EventHandler<BoxBarUpdatedEventArgs> BarUpdated;
        /// <summary>
        /// Passed as the tube diameter and as the size argument of every AddCone call.
        /// </summary>
        private const double Diameter = 0.2;

        public ArcadViewPort Viewport { get; set; }
        public Point3D StartPoint3D { get; set; }
        public Point3D FinishPoint3D { get; set; }
        public double MaxMovement { get; set; }
        public bool InvertMovement { get; set; }

        bool CancelMovement;

        public BracketMeasurementArrow(ArcadViewPort viewport, Point3D startPoint3D, Point3D finishPoint3D, Direction direction, double maxMovement, 
            bool doubleHead = false, bool invertMovement = false)
        {
            Viewport = viewport;
            StartPoint3D = startPoint3D;
            FinishPoint3D = finishPoint3D;
            MaxMovement = maxMovement;
            InvertMovement = invertMovement;
            StartPoint3DBackup = startPoint3D;
            FinishPoint3DBackup = finishPoint3D;
            Viewport.VisualHover += Viewport_VisualHover;
            Viewport.MouseDown += Viewport_MouseDown;
            viewport.MouseUp += viewport_MouseUp;

            var tube = new MeshBuilder();
            var tubePoints = new List<Point3D>();
            double Xs = startPoint3D.X, Ys = startPoint3D.Y, Zs = startPoint3D.Z;
            // Along Y the tube ends 0.5 lower in Y than the finish, leaving that gap for the cone.
            // With doubleHead it also starts 0.5 higher than the start, for the second cone.
            // Otherwise TubeStartPoint equals startPoint and ConeB has no length.
            if (doubleHead && direction == Direction.Y)
            {
                Ys = Ys + .5;
            }

            TubeStartPoint = new Point3D(Xs, Ys, Zs);
            tubePoints.Add(TubeStartPoint);
            double Xf = finishPoint3D.X, Yf = finishPoint3D.Y, Zf = finishPoint3D.Z;

            if (direction == Direction.Y) Yf = Yf - .5;

            TubeEndPoint = new Point3D(Xf, Yf, Zf);
            tubePoints.Add(TubeEndPoint);

            tube.AddTube(tubePoints, Diameter, 18, false);
            Tube = tube.ToModelVisual3D(Materials.Red);
            this.Children.Add(Tube);

            tube = new MeshBuilder();
            // ConeA runs from where the tube stops to the finish point, forming the arrowhead.
            tube.AddCone(TubeEndPoint, finishPoint3D, Diameter, true, 18);
            ConeA = tube.ToModelVisual3D(MaterialHelper.CreateMaterial(Colors.DarkTurquoise));
            this.Children.Add(ConeA);

            tube = new MeshBuilder();
            tube.AddCone(TubeStartPoint, startPoint3D, Diameter, true, 18);
            ConeB = tube.ToModelVisual3D(MaterialHelper.CreateMaterial(Colors.DarkTurquoise));
            this.Children.Add(ConeB);


            // These keep the constructor's tube endpoints, just as StartPoint3DBackup and
            // FinishPoint3DBackup keep the arrow's endpoints.
            TubeStartPointBackup = this.TubeStartPoint;
            TubeEndPointBackup = this.TubeEndPoint;

            // The marker along the start-to-finish path is stored here but not added to Children.
            var marker = new MarkerTube();
            marker.Path = new Point3DCollection(new List<Point3D> { startPoint3D, finishPoint3D });
            marker.Diameter = .1;
            Marker = marker;
        }


        public Point3D FinishPoint3DBackup { get; set; }
        public Point3D StartPoint3DBackup { get; set; }
        public MarkerTube Marker { get; set; }
        Point3D TubeEndPointBackup { get; set; }
        Point3D TubeStartPointBackup { get; set; }

        public void distalBracketHeightArrow_BarUpdated(object sender, BoxBarUpdatedEventArgs e)
        {
            // Both tube endpoints take e.NewNumber as Z while their X and Y stay. RefreshTube with
            // move rebuilds in the hover colour, and RemoveMarker then takes every MarkerTube
            // child out of Children.
            this.TubeStartPoint = new Point3D(this.TubeStartPoint.X, this.TubeStartPoint.Y, e.NewNumber);
            this.TubeEndPoint = new Point3D(this.TubeEndPoint.X, this.TubeEndPoint.Y, e.NewNumber);

            this.RefreshTube(true, true);
            this.RemoveMarker();
        }

        void viewport_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Selected = false;
        }

        private void Viewport_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Selection requires Hover to have been set beforehand; SelectedPoint is nullable and
            // holds whatever FindNearestPoint returns for the cursor position.
            if (Hover)
            {
                Selected = true;
                SelectedPoint = Viewport.FindNearestPoint(e.GetPosition(Viewport));
 
            }
        }


        public Point3D? SelectedPoint { get; set; }

        public bool Selected { get; set; }


        Point3D TubeStartPoint { get; set; }
        Point3D TubeEndPoint { get; set; }

        ModelVisual3D ConeB { get; set; }

        ModelVisual3D ConeA { get; set; }



        void Viewport_VisualHover(object sender, VisualSelectedEventArgs e)
        {
        }





        void RemoveMarker()
        {
            foreach (var item in Children.OfType<MarkerTube>().ToList())
            {
                Children.Remove(item);
            }
        }

        public bool Hover { get; set; }


        Visual3D Tube { get; set; }


        void RefreshTube(bool hover, bool move = false)
        {
            // Without move, a call that leaves Hover unchanged keeps the existing geometry.
            if (hover == Hover && !move)
            {
                return;
            }

            Hover = hover;

            // The old tube and cones are removed before new ones are added, so Children never
            // holds two copies.
            Children.Remove(Tube);
            this.Children.Remove(this.ConeA);
            this.Children.Remove(this.ConeB);

            if (move)
            {
                this.Children.Remove(this.Marker);
            }

            var tubePoints = new List<Point3D>();
            tubePoints.Add(TubeStartPoint);
            tubePoints.Add(TubeEndPoint);

            var tube = new MeshBuilder();
            tube.AddTube(tubePoints, Diameter, 18, false);
            var material = Materials.Red;
            if (hover)
                material = MaterialHelper.CreateMaterial(Colors.Pink);

            Tube = tube.ToModelVisual3D(material);
            this.Children.Add(Tube);

            tube = new MeshBuilder();
            // Cone tips keep the finish and start X and Y but take the tube's current Z, so the
            // heads follow the tube after a height change.
            tube.AddCone(TubeEndPoint, new Point3D(FinishPoint3D.X, FinishPoint3D.Y, TubeEndPoint.Z), Diameter, true, 18);
            this.ConeA = tube.ToModelVisual3D(MaterialHelper.CreateMaterial(Colors.DarkTurquoise));
            this.Children.Add(this.ConeA);

            tube = new MeshBuilder();
            tube.AddCone(TubeStartPoint, new Point3D(StartPoint3D.X, StartPoint3D.Y, TubeStartPoint.Z), Diameter, true, 18);
            this.ConeB = tube.ToModelVisual3D(MaterialHelper.CreateMaterial(Colors.DarkTurquoise));
            this.Children.Add(this.ConeB);

            if (move)
            {
                var marker = new MarkerTube();
                // With move, a fresh marker runs from Y -100 to 100 at the start point's Z, going
                // from the start X to the finish X.
                marker.Path = new Point3DCollection(new List<Point3D> { new Point3D(StartPoint3D.X, -100, StartPoint3D.Z), new Point3D(FinishPoint3D.X, 100, StartPoint3D.Z) });
                marker.Diameter = .1;
                Marker = marker;
                this.Children.Add(this.Marker);
            }
        }

        #region Event handlers
        protected virtual void OnBarUpdated(BoxBarUpdatedEventArgs e)
        {
            // Copying the delegate to a local before the null check means a handler removed
            // between the check and the call cannot cause a null invocation.
            EventHandler<BoxBarUpdatedEventArgs> handler = this.BarUpdated;

            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

    }

}

/*
 * A HelixViewport3D subclass that shows a separate view built from supplied models. The copying
 * constructor records the source viewport and clones its camera. GenerateReplicatedModels then
 * restyles the viewport, adds six lights, wraps each tuple in a ModelVisual3D stored in Models by
 * key, and replaces the camera with a fixed orthographic one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace EvsaTro
{
    public class ReplicatedViewport3D : HelixViewport3D
    {

        /// <summary>
        /// Keyed by each tuple's first item. The visuals are only stored here, so putting them in
        /// the scene is left to the caller.
        /// </summary>
        public Dictionary<string, ModelVisual3D> Models
        {
            get; private set;
        }
        public ReplicatedViewport3D()
        {
            Models = new Dictionary<string, ModelVisual3D>();
        }

        /// <summary>
        /// A replica of source's view: it starts from a copy of source's camera; the caller adds
        /// the replicated visuals and lights.
        /// </summary>
        public ReplicatedViewport3D(HelixViewport3D source) : this()
        {
            Source = source;
            if (source.Camera != null)
                Camera = source.Camera.Clone();
        }

        /// <summary>
        /// The viewport this one replicates.
        /// </summary>
        public HelixViewport3D Source { get; private set; }
        public void GenerateReplicatedModels(List<Tuple<string, Model3D, Transform3D>> data, Brush background)
        {
            Background = background;
            IsHeadLightEnabled = true;
            BorderThickness = new Thickness(1, 0, 0, 0);
            RotateGesture = null;
            ZoomExtentsWhenLoaded = true;
            CameraInertiaFactor = 0.1;
            TouchMode = TouchMode.Rotating;
            CameraRotationMode = CameraRotationMode.Trackball;
            Orthographic = true;
            ShowCameraTarget = false;
            ShowViewCube = false;
            ShowCoordinateSystem = false;
            // Six equal dim grey lights, one along each positive and one along each negative axis,
            // give even fill light from every side on top of the head light.
            byte rgb = 50;
            Lights.Children.Add(new DirectionalLight(Color.FromRgb(rgb, rgb, rgb), new Vector3D(1, 0, 0)));
            Lights.Children.Add(new DirectionalLight(Color.FromRgb(rgb, rgb, rgb), new Vector3D(-1, 0, 0)));
            Lights.Children.Add(new DirectionalLight(Color.FromRgb(rgb, rgb, rgb), new Vector3D(0, 1, 0)));
            Lights.Children.Add(new DirectionalLight(Color.FromRgb(rgb, rgb, rgb), new Vector3D(0, -1, 0)));
            Lights.Children.Add(new DirectionalLight(Color.FromRgb(rgb, rgb, rgb), new Vector3D(0, 0, 1)));
            Lights.Children.Add(new DirectionalLight(Color.FromRgb(rgb, rgb, rgb), new Vector3D(0, 0, -1)));
            foreach (var item in data)
            {
                // Dictionary.Add throws on a key that is already present, so a duplicate name
                // fails here. A second call with the same data also fails here, after six more
                // lights have been added.
                Models.Add(item.Item1, new ModelVisual3D() { Content = item.Item2, Transform = item.Item3 });
            }

            // This replaces any camera cloned from Source in the constructor.
            Camera = new OrthographicCamera()
            {
                LookDirection = new Vector3D(0, 0, -190),
                Position = new Point3D(0, 0, -30),
                UpDirection = new Vector3D(0, 1, 0),
                Width = 100
            };
        }
    }
}

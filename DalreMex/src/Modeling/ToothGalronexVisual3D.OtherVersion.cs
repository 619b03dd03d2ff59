// Show3Views of another version of the program (its dental-model, projection and work-type members), kept for reference, out of the build. The project file leaves it out (NotYetBuilt).
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D
    {
        /// <summary>
        /// Show 3Views
        /// </summary>
        public async void Show3Views()
        {
            // Any earlier axis visual is detached from its container and the tooth's own viewport
            // is emptied before the new views are built.
            if (AxisToothVisual != null)
            {
                MyContainer.Children.Remove(AxisToothVisual);
                this.AxisToothVisual = null;

                Viewport.Children.Clear();
            }

            // The animation has one keyframe at 0 percent holding this value with an exponential
            // ease-in. The clock created from it is handed to each main-camera move below.
            double maxDeep = 300;

            DoubleAnimationUsingKeyFrames doubleAnimationUsingKeyFrames = new DoubleAnimationUsingKeyFrames();
            doubleAnimationUsingKeyFrames.KeyFrames.Add(new EasingDoubleKeyFrame(maxDeep, KeyTime.FromPercent(0))
            {
                EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseIn }
            });

            System.Windows.Media.Animation.Clock myClock = doubleAnimationUsingKeyFrames.CreateClock();

            // Selection is switched on while the main camera is re-aimed and switched off again
            // afterwards, so the tooth ends up unselected.
            IsSelected = true;

            // The three views are emptied first, so repeated calls do not pile up clones from
            // earlier runs.
            this.MainWindow.FrontViewViewPort.Children.Clear();
            this.MainWindow.SideViewViewPort.Children.Clear();
            this.MainWindow.OclussalViewViewPort.Children.Clear();

            // The model of each visual in MainViewModel.AllVisuals is cloned once. That clone is
            // then placed in a clipping CuttingPlaneGroup for the front view, the side view and
            // the occlusal view in turn.
            foreach (var model in MainViewModel.AllVisuals)
            {
                var arcadModel = model.ParentTheModel.Clone(false);
                var arcadVisual = model.CloneThisModel(arcadModel);

                CuttingPlaneGroup currentWindow = new CuttingPlaneGroup();
                currentWindow.Children.Add(arcadVisual);
                currentWindow.Clipping = true;
                this.MainWindow.FrontViewViewPort.Children.Add(currentWindow);

                CuttingPlaneGroup currentWindowSide = new CuttingPlaneGroup();
                currentWindowSide.Children.Add(arcadVisual);

                currentWindowSide.Clipping = true;
                this.MainWindow.SideViewViewPort.Children.Add(currentWindowSide);

                CuttingPlaneGroup currentWindowOclusso = new CuttingPlaneGroup();
                currentWindowOclusso.Children.Add(arcadVisual);
                currentWindowOclusso.Clipping = true;

                this.MainWindow.OclussalViewViewPort.Children.Add(currentWindowOclusso);
            }


            // The width may be null, and it is passed unchanged to every main-camera move.
            int? maxTestimonyWidth = GetMaxTestimonyWidth();

            if (AxisToothVisual == null)
            {
                // The main camera is turned to look along the tooth's axis taken from its current
                // Transform, with +Y as the up vector and NotTransformedCenter passed as the
                // centre.
                CameraHelper.ChangeDirection(this.MainWindow.ModelView.Camera, this.GetInAxis(this.Transform), new Vector3D(0, 1, 0), 200, NotTransformedCenter, myClock, true, maxTestimonyWidth);
            }
            else
            {
                // When an axis visual is present, the same axis is first mapped through that
                // visual's final transform.
                CameraHelper.ChangeDirection(this.MainWindow.ModelView.Camera, AxisToothVisual.GetFinalTransform3D().Transform(this.GetInAxis(this.Transform)), new Vector3D(0, 1, 0), 200, NotTransformedCenter, myClock, true,maxTestimonyWidth);
            }

            // For the Drts work type, a further move is issued last, using the dental model's
            // Transform in place of the tooth's own.
            if(App.WorkType == WorkType.Drts)
            {
                CameraHelper.ChangeDirection(this.MainWindow.ModelView.Camera, this.GetInAxis(this.DentalModelArcadVisual3D.Transform), new Vector3D(0, 1, 0), 200, NotTransformedCenter, myClock, true, maxTestimonyWidth);
            }

            IsSelected = false;

            
            // The await returns control to the UI thread for 300 ms before the three view cameras
            // are aimed. Because the method is async void, callers cannot wait for this part to
            // finish.
            await Task.Delay(300);

            // Any exception in the remaining steps is caught and discarded, so the work stops at
            // that step without being reported.
            try
            {
                // Semi-pyramid mode flips the front view from +X to -X and the side view from -Z
                // to +Z, both in the tooth's parent frame. The occlusal view looks along +Y with
                // +Z up in both modes.
                if (SemiPyramidMode())
                {
                    CameraHelper.ChangeDirection(this.MainWindow.FrontViewViewPort.Camera, this.TransformToParent.Transform(new Vector3D(-1, 0, 0)), new Vector3D(0, 1, 0), 200, NotTransformedCenter);
                    CameraHelper.ChangeDirection(this.MainWindow.SideViewViewPort.Camera, this.TransformToParent.Transform(new Vector3D(0, 0, 1)), new Vector3D(0, 1, 0), 200, NotTransformedCenter);
                    CameraHelper.ChangeDirection(this.MainWindow.OclussalViewViewPort.Camera, this.TransformToParent.Transform(new Vector3D(0, 1, 0)), new Vector3D(0, 0, 1), 200, NotTransformedCenter);
                }
                else
                {
                    CameraHelper.ChangeDirection(this.MainWindow.FrontViewViewPort.Camera, this.TransformToParent.Transform(new Vector3D(1, 0, 0)), new Vector3D(0, 1, 0), 200, NotTransformedCenter);
                    CameraHelper.ChangeDirection(this.MainWindow.SideViewViewPort.Camera, this.TransformToParent.Transform(new Vector3D(0, 0, -1)), new Vector3D(0, 1, 0), 200, NotTransformedCenter);
                    CameraHelper.ChangeDirection(this.MainWindow.OclussalViewViewPort.Camera, this.TransformToParent.Transform(new Vector3D(0, 1, 0)), new Vector3D(0, 0, 1), 200, NotTransformedCenter);
                }


                // Fitting runs only when the tooth mesh has points. When MeasureAllTooth is set,
                // the projection is measured against the dental model instead of this tooth. Each
                // camera width becomes the span of the horizontal offsets, so offsets from -4 to 6
                // give a width of 10.
                if (Geometry.Positions.Count > 0)
                {
                    var frontProjectedPosition = MeasureAllTooth ? this.FrontProjectedPosition(this.DentalModelArcadVisual3D, this.MainWindow.FrontViewViewPort, this.Geometry.Positions) : this.FrontProjectedPosition(this, this.MainWindow.FrontViewViewPort, this.Geometry.Positions);
                    var sideProjectedPosition = MeasureAllTooth ? this.SideProjectedPosition(this.DentalModelArcadVisual3D, this.MainWindow.SideViewViewPort, this.Geometry.Positions) : this.SideProjectedPosition(this, this.MainWindow.SideViewViewPort, this.Geometry.Positions);

                    ((PerspectiveCamera)this.MainWindow.FrontViewViewPort.Camera).Width = frontProjectedPosition.Item2.MaxHorizontalOffset - frontProjectedPosition.Item2.MinHorizontalOffset;
                    ((PerspectiveCamera)this.MainWindow.SideViewViewPort.Camera).Width = sideProjectedPosition.Item2.MaxHorizontalOffset - sideProjectedPosition.Item2.MinHorizontalOffset;
                }

                // Normal vectors are drawn into the front and side views only when ShowNormals is
                // on and the settings e-mail contains one of three fixed substrings.
                if (this.ArcadViewPort.ShowNormals && (App.GlobalSettings.Email.Contains("nova") || App.GlobalSettings.Email.Contains("dental") || App.GlobalSettings.Email.Contains("gmail")))
                {
                    MainViewModel.TheModel.DrawNormalVectors(this.MainWindow.FrontViewViewPort);
                    MainViewModel.TheModel.DrawNormalVectors(this.MainWindow.SideViewViewPort);
                }
            }
            catch { }
        }
    }
}

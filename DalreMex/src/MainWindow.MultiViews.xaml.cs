/*
 * Builds and switches between a five-view and a four-view layout of the upper and lower arch
 * models, and smooths progress-bar updates. Both view handlers create their CustomViewPort
 * instances only once, keep them in fields, and on later calls just reposition cameras and redraw.
 * Each handler places its hosts in stack panels and sets fixed orthographic cameras, then briefly
 * awaits a background task before zooming or animating. FillArchModels copies what the main view's
 * arch holders show into the UpperModel and LowerModel groups that every extra viewport displays.
 * ProgressBarSmoother turns each change of an attached value into a 250 ms animation of a
 * ProgressBar's Value.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using GarroTor;
using HelixToolkit.Wpf;


namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 4 Views
        /// <summary>
        /// Sets up the five-view layout: two single-arch jaw views plus three views below them
        /// (left, centre, right) that each show both arches. At the end, all five cameras are
        /// zoomed to fit the two arches together.
        /// </summary>
        private async void Show5ViewsButton_Checked(object sender, RoutedEventArgs e)
        {
            // Moves to section 0 before the layout switch (its Update fills the arch groups the views show).
            MainViewModel.MoveTo(0);

            Show5Views();

            // The three lower views need a second grid row. It is added only while the grid has
            // just one row, so checking the button again does not stack rows; the four-view
            // handler removes it.
            if (Galronex5ViewsGrid.RowDefinitions.Count == 1)
            {
                Galronex5ViewsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

            }

            // Template camera for this call. Viewports get clones, so moving one camera later does
            // not move another.
            OrthographicCamera cam = new OrthographicCamera()
            {

                LookDirection = new Vector3D(0, 0, -190),
                Position = new Point3D(0, 0, 60),
                UpDirection = new Vector3D(0, 1, 0),
                Width = 79
            };

            // Both jaw viewports are built once and kept. Later calls skip this block and only
            // redraw and rezoom them.
            if (CustomLowerVP == null)
            {
                CustomUpperVP = new CustomViewPort();
                CustomLowerVP = new CustomViewPort();

                CustomUpperVP.ViewPort1.Children.Add(new ModelVisual3D { Content = UpperModel });
                CustomLowerVP.ViewPort1.Children.Add(new ModelVisual3D { Content = LowerModel });

                CustomUpperVP.Window = this;
                CustomLowerVP.Window = this;

                UpperSp.Children.Add(CustomUpperVP);
                LowerSp.Children.Add(CustomLowerVP);

                CustomUpperVP.Name = "UpperJawViewPort";
                CustomLowerVP.Name = "LowerJawViewPort";

                CustomUpperVP.ViewPort1.Camera = (ProjectionCamera)cam.Clone();
                CustomUpperVP.ViewPort1.Background = ViewPort1.Background;

                // The upper view sits on −Y looking along +Y with +Z up. The lower view looks the
                // opposite way along −Y with −Z up. ZoomExtents at the end reframes both.
                CameraHelper.AnimateTo(CustomUpperVP.ViewPort1.Camera, new Point3D(0, -190, -220), new Vector3D(0, 190, 0), new Vector3D(0, 0, 1), 0, 70, CustomUpperVP.ViewPort1.Viewport);

                CustomLowerVP.ViewPort1.Camera = (ProjectionCamera)cam.Clone();
                CustomLowerVP.ViewPort1.Background = ViewPort1.Background;
                CameraHelper.AnimateTo(CustomLowerVP.ViewPort1.Camera, new Point3D(0, -190, -220), new Vector3D(0, -190, 0), new Vector3D(0, 0, -1), 0, 70, CustomLowerVP.ViewPort1.Viewport);

                CustomLowerVP.Tmeasures = tWindow;
                CustomUpperVP.Tmeasures = tWindow;
            }

            // Runs on every switch, not only when the viewports are first created, with false
            // passed to both calls.
            CustomUpperVP.DrawCurve(false);
            CustomUpperVP.DrawTeethMessures(false);

            CustomLowerVP.DrawCurve(false);
            CustomLowerVP.DrawTeethMessures(false);
            //If the viewports are not created

            if (CustomLowerLeftVP == null)
            {


                // The three lower views are created together, so testing CustomLowerLeftVP for
                // null stands for all three.
                CustomLowerLeftVP = new CustomViewPort();
                CustomLowerCenterVP = new CustomViewPort();
                CustomLowerRightVP = new CustomViewPort();

                CustomLowerCenterVP.Window = this;
                CustomLowerLeftVP.Window = this;
                CustomLowerRightVP.Window = this;


                CustomLowerCenterVP.ViewPort1.Children.Add(new ModelVisual3D { Content = UpperModel });
                CustomLowerCenterVP.ViewPort1.Children.Add(new ModelVisual3D { Content = LowerModel });

                CustomLowerLeftVP.ViewPort1.Children.Add(new ModelVisual3D { Content = UpperModel });
                CustomLowerLeftVP.ViewPort1.Children.Add(new ModelVisual3D { Content = LowerModel });

                CustomLowerRightVP.ViewPort1.Children.Add(new ModelVisual3D { Content = UpperModel });
                CustomLowerRightVP.ViewPort1.Children.Add(new ModelVisual3D { Content = LowerModel });

                LowerLeftSp.Children.Add(CustomLowerLeftVP);
                LowerCernterSp.Children.Add(CustomLowerCenterVP);
                LowerRightSp.Children.Add(CustomLowerRightVP);

                // The left view takes the template camera itself, not a clone. The upper and lower
                // jaw views received clones above, and the other views here get clones too, so no
                // two viewports share one camera object.
                CustomLowerLeftVP.ViewPort1.Camera = (ProjectionCamera)cam;
                CustomLowerLeftVP.ViewPort1.Background = ViewPort1.Background;
                // Left view is placed on −X looking along +X, right view on +X looking along −X,
                // both with +Y up. The centre view sits at z = −30 looking along −Z.
                CameraHelper.AnimateTo(CustomLowerLeftVP.ViewPort1.Camera, new Point3D(-190, 0, -220), new Vector3D(190, 0, 0), new Vector3D(0, 1, 0), 0, 79, CustomLowerLeftVP.ViewPort1.Viewport);

                CustomLowerCenterVP.ViewPort1.Camera = (ProjectionCamera)cam.Clone();
                CustomLowerCenterVP.ViewPort1.Background = ViewPort1.Background;
                CameraHelper.AnimateTo(CustomLowerCenterVP.ViewPort1.Camera, new Point3D(0, 0, -30), new Vector3D(0, 0, -190), new Vector3D(0, 1, 0), 0, 79, CustomLowerCenterVP.ViewPort1.Viewport);

                CustomLowerRightVP.ViewPort1.Camera = (ProjectionCamera)cam.Clone();
                CustomLowerRightVP.ViewPort1.Background = ViewPort1.Background;
                CameraHelper.AnimateTo(CustomLowerRightVP.ViewPort1.Camera, new Point3D(190, 0, -220), new Vector3D(-190, 0, 0), new Vector3D(0, 1, 0), 0, 79, CustomLowerRightVP.ViewPort1.Viewport);



            }
            // Waits on a background task that has the UI thread run an empty action and then
            // sleeps 10 ms. The zoom below only runs after this await returns.
            await TaskEx.Run(() =>
            {
                Dispatcher.Invoke(new Action(() =>
                {

                }));
                Thread.Sleep(10);
            });


            // The save and print controls and their separator are shown by this handler only.
            SaveButton.Visibility = Visibility.Visible;
            PrintButton.Visibility = Visibility.Visible;
            Sep1.Visibility = Visibility.Visible;

            // A throwaway visual holding both arch groups, used only to measure their combined
            // bounds. All five views are zoomed to this same box, so each frames both arches.
            ModelVisual3D modl = new ModelVisual3D();
            modl.Children.Add(new ModelVisual3D { Content = UpperModel });
            modl.Children.Add(new ModelVisual3D { Content = LowerModel });

            GarroTors.ZoomExtents(CustomUpperVP.ViewPort1.Camera, CustomUpperVP.ViewPort1.Viewport, HelixToolkit.Wpf.Visual3DHelper.FindBounds(modl, Transform3D.Identity));
            GarroTors.ZoomExtents(CustomLowerVP.ViewPort1.Camera, CustomLowerVP.ViewPort1.Viewport, HelixToolkit.Wpf.Visual3DHelper.FindBounds(modl, Transform3D.Identity));

            GarroTors.ZoomExtents(CustomLowerLeftVP.ViewPort1.Camera, CustomLowerLeftVP.ViewPort1.Viewport, HelixToolkit.Wpf.Visual3DHelper.FindBounds(modl, Transform3D.Identity));
            GarroTors.ZoomExtents(CustomLowerRightVP.ViewPort1.Camera, CustomLowerRightVP.ViewPort1.Viewport, HelixToolkit.Wpf.Visual3DHelper.FindBounds(modl, Transform3D.Identity));
            GarroTors.ZoomExtents(CustomLowerCenterVP.ViewPort1.Camera, CustomLowerCenterVP.ViewPort1.Viewport, HelixToolkit.Wpf.Visual3DHelper.FindBounds(modl, Transform3D.Identity));


        }

        /// <summary>
        /// Switches back to the two jaw views. It drops the lower row, re-aims both cameras on
        /// every call, and opens the measurement window.
        /// </summary>
        private async void Show4ViewsButton_Checked(object sender, RoutedEventArgs e)
        {
            // The arch groups are refilled before Show3Views runs, so the jaw views show the main
            // view's current models.
            FillArchModels();
            Show3Views();
        // Removes the row that the five-view handler added; with one row nothing is removed.
        if (Galronex5ViewsGrid.RowDefinitions.Count > 1)
            {
               Galronex5ViewsGrid.RowDefinitions.RemoveAt(1);
            }

            // The report button stays disabled from here until the cameras are set after the
            // await.
            ReportButton.IsEnabled = false;

            OrthographicCamera cam = new OrthographicCamera()
            {
                LookDirection = new Vector3D(0, 0, -190),
                Position = new Point3D(0, 0, 60),
                UpDirection = new Vector3D(0, 1, 0),
                Width = 70
            };

            // Viewports created here get no camera. Cameras are assigned below on every call,
            // whichever handler created the viewports.
            if (CustomLowerVP == null)
            {
                CustomUpperVP = new CustomViewPort();
                CustomLowerVP = new CustomViewPort();

                CustomUpperVP.ViewPort1.Children.Add(new ModelVisual3D { Content = UpperModel });
                CustomLowerVP.ViewPort1.Children.Add(new ModelVisual3D { Content = LowerModel });

                CustomUpperVP.ViewPort1.Background = ViewPort1.Background;
                CustomLowerVP.ViewPort1.Background = ViewPort1.Background;
                CustomUpperVP.Window = this;
                CustomUpperVP.Name = "UpperJawViewPort";
                CustomLowerVP.Window = this;
                CustomLowerVP.Name = "LowerJawViewPort";

                UpperSp.Children.Add(CustomUpperVP);
                LowerSp.Children.Add(CustomLowerVP);

                CustomLowerVP.Tmeasures = tWindow;
                CustomUpperVP.Tmeasures = tWindow;

            }

            await TaskEx.Run(() =>
            {
                Dispatcher.Invoke(new Action(() =>
                {
                }));
                Thread.Sleep(10);
            });



            // Replaces any camera left by the five-view handler. The upper view takes this call's
            // new template, the lower view a clone. The placement is the same as in the five-view
            // setup, but the width here is 70.
            CustomUpperVP.ViewPort1.Camera = (ProjectionCamera)cam;
            CameraHelper.AnimateTo(CustomUpperVP.ViewPort1.Camera, new Point3D(0, -190, -220), new Vector3D(0, 190, 0), new Vector3D(0, 0, 1), 0, 70, CustomUpperVP.ViewPort1.Viewport);

            CustomLowerVP.ViewPort1.Camera = (ProjectionCamera)cam.Clone();
            CameraHelper.AnimateTo(CustomLowerVP.ViewPort1.Camera, new Point3D(0, -190, -220), new Vector3D(0, -190, 0), new Vector3D(0, 0, -1), 0, 70, CustomLowerVP.ViewPort1.Viewport);

            ReportButton.IsEnabled = true;
            tWindow.mainWindow = this;


            // The measurement window is owned by this window and given a reference to it before it
            // is shown.
            tWindow.Owner = this;
            tWindow.Show();
            ShowMeasures = true;
            // Saved start points for this case are loaded from the temp folder only when that file
            // exists and no start points or teeth are in memory yet, so data already present is
            // not read over.
            if (System.IO.File.Exists(System.IO.Path.GetTempPath() + "\\AViewer\\" + caseid + "\\" + "StartPointsData" + ".txt") && _startPoints.Count <= 0 &&
                Teeth.Count == 0)
                LoadData();
        }

        /// <summary>
        /// Fills the arch groups that the five, four and tooth views show with what each arch holder of the main view
        /// shows (the case's visuals with attachments, pontics, bars and CBCT), in the holder's and each visual's
        /// transform (a model can stand in several views; a visual only in the main one).
        /// </summary>
        internal void FillArchModels()
        {
            // Example: if the upper holder has two child visuals and the second contains one
            // child, UpperModel ends up with two Model3DGroups, the second nesting a third.
            foreach (var (group, holder) in new[] { (UpperModel, MainViewModel.UpperModel), (LowerModel, MainViewModel.LowerModel) })
            {
                // Clearing first keeps repeated calls from adding the same models again.
                group.Children.Clear();
                group.Transform = holder.Transform;
                foreach (var visual in holder.Children.OfType<ModelVisual3D>())
                    group.Children.Add(ArchModel(visual));
            }
        }

        /// <summary>A visual's model and those of the visuals inside it, in the visual's transform.</summary>
        private static Model3DGroup ArchModel(ModelVisual3D visual)
        {
            // Recurses through nested ModelVisual3D children; children of any other Visual3D type
            // are skipped. A visual with null Content still adds an empty group that carries its
            // transform, so its children stay correctly placed.
            var model = new Model3DGroup { Transform = visual.Transform };
            if (visual.Content != null)
                model.Children.Add(visual.Content);
            foreach (var child in visual.Children.OfType<ModelVisual3D>())
                model.Children.Add(ArchModel(child));
            return model;
        }
        #endregion 4 Views


    }

    /// <summary>
    /// General class that sets the values of the new progress bar and the animation
    /// </summary>
    public class ProgressBarSmoother
    {
        /// <summary>
        /// Attached double with a default of 0. Every change runs changing.
        /// </summary>
        public static readonly DependencyProperty SmoothValueProperty =
            DependencyProperty.RegisterAttached("SmoothValue", typeof(double), typeof(ProgressBarSmoother), new PropertyMetadata(0.0, changing));

        public static double GetSmoothValue(DependencyObject obj)
        {
            return (double)obj.GetValue(SmoothValueProperty);
        }

        public static void SetSmoothValue(DependencyObject obj, double value)
        {
            obj.SetValue(SmoothValueProperty, value);
        }

        private static void changing(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Example: when SmoothValue goes from 20 to 60, Value animates from 20 to 60 over 250
            // ms. With Compose, a new animation is added onto one still running instead of cutting
            // it off.
            DoubleAnimation anim = new DoubleAnimation((double)e.OldValue, (double)e.NewValue, new Duration(TimeSpan.FromMilliseconds(250)));
            (d as ProgressBar).BeginAnimation(ProgressBar.ValueProperty, anim, HandoffBehavior.Compose);
        }
    }

    /// <summary>
    /// Plain data holder with no logic: a string id, an integer index and a Matrix3D transform for
    /// each instance.
    /// </summary>
    internal class AxisConfig
    {
        /// <summary>
        /// מספר שן
        /// </summary>
        public string ToothId { get; set; }
        /// <summary>
        /// מיקום שן
        /// </summary>
        public int ToothIndex { get; set; }
        /// <summary>
        /// מטריצת הטרנספורציה של השן
        /// </summary>
        public Matrix3D Transform { get; set; }
    }
}

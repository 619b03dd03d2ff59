/*
 * Connects the options panel's checkboxes, sliders and buttons to the host MainWindow and its
 * MainViewModel, mostly by setting flags or calling update methods there. The host must assign
 * MainWindow before most handlers can run. The upper and lower view checkboxes and their opacity
 * sliders drive each other: checking sets the slider to 100, unchecking sets it to 0, and moving a
 * slider sets the checkbox. While the slider handler sets the checkbox,
 * MainWindow.Visibilityupdate is cleared so the checkbox handler leaves the slider alone. Other
 * handlers show or hide grid, cross-section, occlusogram and Bolton overlays and fill their
 * readouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Modeling;
using GarroLix.Enum;
using HelixToolkit.Wpf;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for OptionsControl.xaml
    /// </summary>
    public partial class OptionsControl
    {
        /// <summary>
        /// Host window, assigned from outside after construction; handlers that check it for null
        /// can run before that.
        /// </summary>
        public MainWindow MainWindow;
        /// <summary>
        /// Created on the first Bolton check and reused after that; it is measured again on every
        /// check.
        /// </summary>
        private BoltonReport _bolton;
        /// <summary>
        /// Set once the cross-view slider has been sized; after that, sizing repeats only when the
        /// view looks along the Z axis.
        /// </summary>
        private bool _sliderUpdated = false;
        /// <summary>
        /// Grid spacing passed to Grid3D and shown in the label as millimetres; the constructor
        /// sets it to 1.
        /// </summary>
        public double GridWith {get; set;}
        

        /// <summary>
        /// Copied from Grid3D.ShowGrid after drawing; false means the grid was not drawn because
        /// the view is too far out.
        /// </summary>
        private bool ShowGrid { get; set; }

        public OptionsControl()
        {
            InitializeComponent();
            
            GridWith = 1;

           // The grid size panel stays hidden until the grid checkbox is checked.
           GridSizePannel.Visibility= Visibility.Collapsed;
        }

        private void ViewUpperCB_Unchecked(object sender, RoutedEventArgs e)
        {
            // Only acts while Visibilityupdate is true, so unchecks made by the slider handler do
            // not reset the slider. Setting 0 fires the slider handler, which pushes 0 to the view
            // model.
            if (this.MainWindow.Visibilityupdate)
            {
                UpperOpacitySlider.Value = 0;
            }
        }

        private void ViewUpperCB_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events can fire before the host is assigned, hence the null check.
            if (this.MainWindow != null){
                if (this.MainWindow.Visibilityupdate)
                {
                    UpperOpacitySlider.Value = 100;
                }
            }
        }

        private void ViewLowerCB_Checked(object sender, RoutedEventArgs e)
        {
            if (this.MainWindow != null)
                if (this.MainWindow.Visibilityupdate)
                {                    
                    LowerOpacitySlider.Value = 100;
                }
        }

        private void ViewLowerCB_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.MainWindow != null)
                if (this.MainWindow.Visibilityupdate)
                {                    
                    LowerOpacitySlider.Value = 0;
                }
        }
        /// <summary>
        /// Only clears the view model flag; the gum data loaded by ShowBase is not unloaded.
        /// </summary>
        private void ShowBaseCB_Unchecked(object sender, RoutedEventArgs e)
        {
            if ( this.MainWindow?.MainViewModel != null)
            {
                this.MainWindow.MainViewModel.ShowBase = false;
            }
        }
        
        /// <summary>
        /// async void because it is an event handler; exceptions from ShowBase are not caught here.
        /// </summary>
        public async void ShowBaseCB_Checked(object sender, RoutedEventArgs e)
        {
            if (this.MainWindow?.MainViewModel != null)
            {
                await ShowBase();

                
            }
        }
        
        public async Task ShowBase()
        {
            // Gum points are awaited and the bases' gum files (the downloaded 1 G U/L 0.ver1.arc)
            // loaded before ShowBase is set, so the base is only turned on once its data is loaded.
            await this.MainWindow.LoadGumPoints();
            this.MainWindow.MainViewModel.LoadGum();
            this.MainWindow.MainViewModel.ShowBase = true;
            // Turning the base on always unchecks the context menu's "Move Plane With Teeth" item.
            MainWindow.ViewPort1.GalronexContextMenu.GetMenuItem("Move Plane With Teeth").IsChecked = false;
            // When a side-by-side viewport exists, its button handler is called with null sender
            // and args, so that handler must accept nulls.
            if(this.MainWindow.SideBySideVP != null)
                this.MainWindow.SideBySideBn_Click(null,null);
        }

        private void ShowBracketsCB_Checked(object sender, RoutedEventArgs e)
        {
            if (this.MainWindow?.MainViewModel != null)
              
                    this.MainWindow.MainViewModel.ShowBrackets = true;
                   
                
            
        }
        private void ShowBracketsCB_Unchecked(object sender, RoutedEventArgs e)
        {
            if( this.MainWindow?.MainViewModel != null)
                this.MainWindow.MainViewModel.ShowBrackets = false;
            
        }

        private void CBShowGrid_Unchecked(object sender, RoutedEventArgs e)
        {
            // This Grid3D is only used to read ShowGrid; Hide is static and removes the canvas
            // lines named "lineH" and "lineV".
            Grid3D grid = new Grid3D { Vp = this.MainWindow.ViewPort1 };

            Grid3D.Hide(this.MainWindow.GuideLinesCanvas, "lineH");
            Grid3D.Hide(this.MainWindow.GuideLinesCanvas, "lineV");
            GridSizePannel.Visibility = Visibility.Collapsed;
            ShowGrid = grid.ShowGrid;
        }

        private void CBShowGrid_Checked(object sender, RoutedEventArgs e)
        {
            GridSizePannel.Visibility = Visibility.Visible;
            // The grid is sized to the viewport's current ActualWidth and ActualHeight, so a later
            // resize needs the grid redrawn.
            var size = new Size(this.MainWindow.ViewPort1.ActualWidth,this.MainWindow.ViewPort1.ActualHeight);

            Grid3D grid = new Grid3D {
                RightMargin = 0,
                GridWitdh = GridWith,
                Limits = size,
                Vp = this.MainWindow.ViewPort1
            };
            // Draws the horizontal lines first, then the vertical ones. Both share the same Grid3D
            // settings.
            grid.Show(this.MainWindow.GuideLinesCanvas);
            grid.ShowVertical(this.MainWindow.GuideLinesCanvas);
            
            ShowGrid = grid.ShowGrid;
            // When Grid3D reports the grid too dense to draw, the label turns red instead of
            // showing the width.
            if (!ShowGrid)
            {
                LabelGridSize.Foreground = new SolidColorBrush(Colors.Red);
                LabelGridSize.Content = "Too Far. Zoom In";
            }
            else
            {
                LabelGridSize.Foreground = new SolidColorBrush(Colors.White);
                // With GridWith 1 the label reads "Grid Width: 1 mm".
                LabelGridSize.Content = string.Format("Grid Width: {0} mm", GridWith);
            }
                
        } 
        

        /// <summary>
        /// Upper arch opacity
        /// </summary>
        ///
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Any exception is swallowed, so a failed update leaves the slider and checkbox out of
            // step without notice.
            try
            {
                if (this.MainWindow != null)
                {
                    if (this.MainWindow.MainViewModel != null)
                    {
                        this.MainWindow.MainViewModel.UpperOpacity = e.NewValue;
                        // At 0 the checkbox is unchecked; its Unchecked handler sets the slider to
                        // 0 again, which changes nothing.
                        if (UpperOpacitySlider.Value == 0)
                        {
                            ViewUpperCb.IsChecked = false;
                        }
                        else
                        {
                            // Visibilityupdate is cleared around the check so the Checked handler
                            // does not snap the slider to 100; dragging to 40 therefore stays at
                            // 40.
                            this.MainWindow.Visibilityupdate = false;
                            ViewUpperCb.IsChecked = true;                   
                            this.MainWindow.Visibilityupdate = true;
                            
                        }
                    }
                }

            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Lower-arch counterpart of Slider_ValueChanged: same checkbox coupling, writing to
        /// LowerOpacity.
        /// </summary>
        private void Slider_ValueChanged_1(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (this.MainWindow != null)
                {
                    if (this.MainWindow.MainViewModel != null)
                    {
                        this.MainWindow.MainViewModel.LowerOpacity = e.NewValue;
                        if (LowerOpacitySlider.Value == 0)
                        {
                            ViewLowerCb.IsChecked = false;
                        }
                        else
                        {
                            this.MainWindow.Visibilityupdate = false;
                            ViewLowerCb.IsChecked = true;
                            this.MainWindow.Visibilityupdate = true;
                        }
                        
                    }
                   
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void CBMoveTeeth_Checked(object sender, RoutedEventArgs e)
        {
                this.MainWindow.MooveTeeth = true;
            
        }

        private void CBMoveTeeth_Unchecked(object sender, RoutedEventArgs e)
        {
                this.MainWindow.MooveTeeth = false;
            
        }


        /// <summary>
        /// Enabling the checkbox turns tooth moving on and disabling turns it off, whatever the
        /// checkbox's checked state.
        /// </summary>
        private void CBMoveTeeth_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                this.MainWindow.MooveTeeth = true;
            }
            else
            {
                this.MainWindow.MooveTeeth = false;
                
            }
        }

        private void CBCrossView_Checked(object sender, RoutedEventArgs e)
        {
            // Cross view and occlusogram exclude each other, so the occlusogram is turned off
            // first.
            if (OcclussogramCb.IsChecked.GetValueOrDefault()) OcclussogramCb.IsChecked = false;

            // The origin and (0,0,5) project to the same screen point only when the camera looks
            // straight along Z. In that case, or on first use, the slider is sized again.
            var middlePointPosition = Viewport3DHelper.Point3DtoPoint2D(MainWindow.ViewPort1.Viewport, new Point3D(0,0,0));
            var middlePointUpValue = Viewport3DHelper.Point3DtoPoint2D(MainWindow.ViewPort1.Viewport, new Point3D(0,0,5));

            if (!_sliderUpdated || middlePointPosition == middlePointUpValue)
            {
               
                // Switches to the front view before measuring, so the projections below use that
                // camera.
                this.MainWindow.FrontViewBN_Click(sender, e);

                // Bounds of cuttingGroup with an empty transform group; its X size sets the
                // slider's range.
                System.Windows.Media.Media3D.Rect3D allBounds = Visual3DHelper.FindBounds(this.MainWindow.cuttingGroup,
                    new Transform3DGroup());
                var maxWidth = allBounds.SizeX ;

                this.MainWindow.SliderCrossView.Maximum = maxWidth;
                // Offsets lie around the origin: a width of 60 gives -30 and 30, each projected to
                // screen to find the model's on-screen span.
                var startPointOffset = -maxWidth / 2;
                
                var endPointOffset = maxWidth / 2;


                var startPoint =
                    Viewport3DHelper.Point3DtoPoint2D(MainWindow.ViewPort1.Viewport, new Point3D(startPointOffset,0,0));
                var endPoint =
                    Viewport3DHelper.Point3DtoPoint2D(MainWindow.ViewPort1.Viewport, new Point3D(endPointOffset,0,0));
                double width = (endPoint.X ) - (startPoint.X);
                
                // The slider's width matches the model's projected span. If the span is wider than
                // the viewport, it becomes the viewport width minus 100.
                if (width > MainWindow.ViewPort1.ActualWidth){
                width = MainWindow.ViewPort1.ActualWidth - 100;
                }
                this.MainWindow.SliderCrossView.Width = width;
                
                this.MainWindow.SliderCrossView.HorizontalAlignment = HorizontalAlignment.Center;
                this.MainWindow.SliderCrossView.Margin = new Thickness(0, 42, 0, 0);
                this.MainWindow.SliderCrossView.Minimum = 0 ;
                // The range is 0 to maxWidth and the value starts in the middle, e.g. 30 for a
                // width of 60.
                this.MainWindow.SliderCrossView.Value = maxWidth / 2;

               
                _sliderUpdated = true;
            }

           
            // The flag is set even when the slider was not sized again.
            this.MainWindow.CrossView = true;
        }

        private void CBCrossView_Unchecked(object sender, RoutedEventArgs e)
        {
            // The OB/OJ handler is also called directly because unchecking an already unchecked
            // box raises no event. Calling it always hides the measure and the reset camera
            // button.
            CbObOj.IsChecked = false;
            CB_OB_OJ_Unchecked(sender,new RoutedEventArgs()); 
            
            
            this.MainWindow.CrossView = false;
        }

        /// <summary>
        /// Showing the OB/OJ measure also shows the reset camera button; its unchecked handler
        /// hides it again.
        /// </summary>
        private void CB_OB_OJ_Checked(object sender, RoutedEventArgs e)
        {
            this.MainWindow.ShowObOjMeasure = true;
            resetCamera.Visibility = Visibility.Visible;
        }

        private void CB_OB_OJ_Unchecked(object sender, RoutedEventArgs e)
        {
            this.MainWindow.ShowObOjMeasure = false;
            resetCamera.Visibility = Visibility.Collapsed;
        }
        
        private void CBCrossView_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the label text changes, not its colour, and only when the grid checkbox is
            // disabled.
            if (!CbShowGrid.IsEnabled)
                LabelGridSize.Content = "Too Far. Zoom In";
        }

        private void SlGridSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The guard covers value changes raised before the host is assigned; otherwise the
            // event goes to MainWindow.Slider_ValueChanged.
            if (this.MainWindow != null)
            {
                this.MainWindow.Slider_ValueChanged(sender,e);
            }
           
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.MainWindow.PlaceCamera();
        }

        /// <summary>
        /// The wire checkbox only mirrors its state onto the viewport's ShowWire item.
        /// </summary>
        private void ShowWireCb_OnChecked(object sender, RoutedEventArgs e)
        {
            MainWindow.ViewPort1.ShowWire.IsChecked = true;
        }

        private void ShowWireCb_OnUnchecked(object sender, RoutedEventArgs e)
        {
            
            MainWindow.ViewPort1.ShowWire.IsChecked = false;
        }

        private void OcclussogramCb_OnChecked(object sender, RoutedEventArgs e)
        {
            OcclusogramImage.Visibility = Visibility.Visible;
            // Wire plane edit mode is turned off before the occlusogram is shown.
            this.MainWindow.ViewPort1.WirePlaneEditMode.IsChecked =false;
            this.MainWindow.ViewPort1.ShowOcclussogram();
        }

        private void OcclussogramCb_OnUnchecked(object sender, RoutedEventArgs e)
        {
            OcclusogramImage.Visibility = Visibility.Collapsed;
            
            this.MainWindow.ViewPort1.HideOcclussogram();
           
        }

        /// <summary>
        /// There is only a checked handler here; unchecking does not call anything.
        /// </summary>
        private void ShowSuperImposeCB_OnChecked(object sender, RoutedEventArgs e)
        {
            
            this.MainWindow.MainViewModel.ShowSuperImpose();
        }

        private void ToothSymmetryModeCb_Checked(object sender, RoutedEventArgs e)
        {
            // Both symmetry handlers set the context menu item first, then call the same
            // ShowHideToothSymmetry, so the item's state is in place when it runs.
            this.MainWindow.ViewPort1.GalronexContextMenu.GetMenuItem("Tooth Symmetry Mode").IsChecked =true;
           this.MainWindow.MainViewModel.ShowHideToothSymmetry();
        }

        private void ToothSymmetryModeCb_Unchecked(object sender, RoutedEventArgs e)
        {
            this.MainWindow.ViewPort1.GalronexContextMenu.GetMenuItem("Tooth Symmetry Mode").IsChecked =false;
            this.MainWindow.MainViewModel.ShowHideToothSymmetry();
        }

        /// <summary>
        /// The IPR and CBCT toggles all call Update(false); the penetration toggles call
        /// Update(true).
        /// </summary>
        private void ShowIPRCb_Checked(object sender, RoutedEventArgs e)
        {
            this.MainWindow?.MainViewModel.Update(false);
        }

        private void ShowIPRCb_Unchecked(object sender, RoutedEventArgs e)
        {
           this.MainWindow.MainViewModel.Update(false);
        }

        private void TestBn_Click(object sender, RoutedEventArgs e)
        {
            this.MainWindow.TestClick();
        }

        private void AutoAlignerGeneration_OnChecked(object sender, RoutedEventArgs e)
        {
            if (this.MainWindow?.MainViewModel != null)
            {
                // ToList copies the teeth first, so the loop is not affected if SplitAligners
                // changes AllVisuals.
                foreach (var toothGalronexVisual3D in this.MainWindow?.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().ToList())
                {
                    this.MainWindow?.MainViewModel.SplitAligners(toothGalronexVisual3D, true, false, false);
                }
            }
        }

        private void ShowPenetrationCb_OnChecked(object sender, RoutedEventArgs e)
        {
            // The view model is updated before IsPenetrationActive is set.
            this.MainWindow?.MainViewModel.Update(true);
            if (this.MainWindow != null)
                this.MainWindow.MainViewModel.IsPenetrationActive = true;

        }

        private void ShowPenetrationCb_OnUnchecked(object sender, RoutedEventArgs e)
        {
            // The update goes through Application.Current.MainWindow, while the flag is cleared
            // through this.MainWindow.
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.MainViewModel?.Update(true);
                if (this.MainWindow != null)
                    this.MainWindow.MainViewModel.IsPenetrationActive = false;
            }
        }

        private void BoltonAnalysisCb_OnChecked(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {

                if (_bolton == null)
                {
                    _bolton = new BoltonReport(mainWindow);
                }

                _bolton.PopulateTeethMeasures();
                mainWindow.BoltonPanel.Visibility = Visibility.Visible;
                // "##.##" gives at most two decimals and no leading zero: 91.345 shows as "91.35",
                // 0.5 as ".5", and 0 as an empty string.
                mainWindow.TBCaseRatioTotal.Text = $"{_bolton.GetOverallRatio():##.##}";
                mainWindow.TBCaseRatioAnterior.Text = $"{_bolton.GetAnteriorToothRatio():##.##}";

                mainWindow.TBMaxillaTotal.Text = $"{_bolton.GetMaxillaryFullArch():##.##}";
                mainWindow.TBMandibleTotal.Text = $"{_bolton.GetMandibullarFullArch():##.##}";
                mainWindow.TBDiscrepancyTotal.Text = $"{_bolton.GetTotalDiscrepancy():##.##}";
                mainWindow.TBDiscrepancyAnterior.Text = $"{_bolton.GetAnteriorDiscrepancy():##.##}";

                mainWindow.TBMaxillaAnterior.Text = $"{_bolton.GetAnteriorMaxillary():##.##}";
                mainWindow.TBMandibleAnterior.Text = $"{_bolton.GetAnteriorMandibular():##.##}";
            }
        }

        private void BoltonAnalisysCb_Unchecked(object sender, RoutedEventArgs e)
        {
            // Only hides the panel; _bolton and the text boxes keep their values until the next
            // check.
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.BoltonPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void AutoAlignerGeneration_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking removes the middle aligners rather than undoing each split.
            this.MainWindow?.MainViewModel.RemoveMiddleAligners();
        }

        /// <summary>
        /// The CBCT bone and root toggles only refresh the view model with Update(false).
        /// </summary>
        private void ShowCbctBone_OnChecked(object sender, RoutedEventArgs e)
        {
            this.MainWindow.MainViewModel.Update(false);
        }

        private void ShowCbctBone_OnUnchecked(object sender, RoutedEventArgs e)
        {
            this.MainWindow.MainViewModel.Update(false);
        }

        private void ShowCbctRoot_OnChecked(object sender, RoutedEventArgs e)
        {
            this.MainWindow.MainViewModel.Update(false);
        }

        private void ShowCbctRoot_OnUnchecked(object sender, RoutedEventArgs e)
        {
            this.MainWindow.MainViewModel.Update(false);
        }
    }
}

/*
 * Hosts one arch's 3D viewport and routes mouse input to one of two editors. While Measuring is
 * off, press, drag and release move a point of the spaces curve and save it under a key chosen by
 * whether the control's Name contains Upper or Lower. While Measuring is on, the same gestures
 * draw the current tooth's width measure and save through the owning window. Hovering with no
 * button pressed highlights a curve point or else picks the tooth under the cursor. Window must be
 * set before any mouse input, and Tmeasures before an existing tooth is picked, since both are
 * used without checks.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    /// <summary>
    /// Lógica de interacción para CustomViewport.xaml
    /// </summary>
    public partial class CustomViewPort : UserControl
    {
        /// <summary>
        /// Built lazily by DrawCurve and rebuilt by InitializeFromPoints; while it is null, curve
        /// edits are ignored.
        /// </summary>
        private DrawSpacesCurve _curve = null;
        /// <summary>
        /// While true, hovering doesn't pick teeth, so a measure being drawn is not swapped for
        /// another one; FindTooth sets it when it creates a tooth, and every mouse release clears
        /// it.
        /// </summary>
        private bool _drawingMessure = true;
        public List<ToothWidth> Teeth { get; set; }
        public bool DrawingMessure { get => _drawingMessure; set => _drawingMessure = value; }
        /// <summary>
        /// Returns 0 until a curve has been built.
        /// </summary>
        public double CurveLenght { get => _curve != null ? _curve.Length : 0; }
        // The window clears it once a case has loaded (MainWindow.AttachmentsAndPrint); nothing else in this version sets or reads it.
        public bool CurveChanged { get; set; }

        public MainWindow Window { get; set; }
        public TeethMeassuresWindow Tmeasures { get; set; }

        /// <summary>
        /// The tooth that measuring mode draws into, chosen or created by FindTooth.
        /// </summary>
        private ToothWidth _toothW;
        public bool Measuring { get => _measuring; set => _measuring = value; }

        private bool _pointPressed = false;
        private bool _measuring = false;

        public CustomViewPort()
        {
            InitializeComponent();
            
            Teeth = new List<ToothWidth>();
        }

        /// <summary>
        /// A press starts a drag and already applies its first position as a move.
        /// </summary>
        private void ViewPort1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UpdatePoint(e.GetPosition(ViewPort1));
            _pointPressed = true;
        }

        private void ViewPort1_MouseMove(object sender, MouseEventArgs e)
        {
            if (_pointPressed)
            {
                UpdatePoint(e.GetPosition(ViewPort1));
            }
            else
            {
                HighLightPoint(e.GetPosition(ViewPort1));
            }
            
        }

        /// <summary>
        /// Only the release ends the drag with move false, which is when results get saved;
        /// DrawingMessure is cleared even without a prior press.
        /// </summary>
        private void ViewPort1_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_pointPressed)
            {
                UpdatePoint(e.GetPosition(ViewPort1), false);
                _pointPressed = false;
            }
            DrawingMessure = false;
        }

        /// <summary>
        /// Routes one mouse position. With move true it moves the dragged curve point or runs the
        /// tooth's DrawPoint; with move false it finishes with StopPointMove and SavePoints, or
        /// with DrawPoint2 and Window.SaveData. If the Name contains neither Upper nor Lower, the
        /// curve move still stops but nothing is saved.
        /// </summary>
        public void UpdatePoint(Point newPosition, bool move = true)
        {
            if (_measuring == false)
            {
                if (_curve != null)
                {
                    if (!move)
                    {
                        _curve.StopPointMove();
                        if (Name.Contains("Upper"))
                        {
                            _curve.SavePoints("pointsUpper");
                        }
                        else if (Name.Contains("Lower"))
                        {
                            _curve.SavePoints("pointsLower");
                        }
                    }
                    else
                    {
                        _curve.MovePoint(newPosition);
                    }
                }
            }
            else
            {
                if (_toothW != null)
                {
                    if (!move)
                    {
                        _toothW.DrawPoint2(newPosition);
                        Window.SaveData();
                    }
                    else
                    {
                        _toothW.DrawPoint(newPosition);
                    }
                }
            }
            // Runs after every routed position, even when no curve or tooth exists.
            Window.UpdateMeasureData();
        }

        /// <summary>
        /// Looks the name up among this arch's teeth. An unknown name creates a ToothWidth on this
        /// viewport, which later drags draw into. A known name clears the highlight on the other
        /// arch's first tooth and then highlights this one.
        /// </summary>
        public void FindTooth(String name)
        {
            _toothW = FindToothByName(name);

            if (_toothW == null)
            {
                _drawingMessure = true;
                _toothW = new ToothWidth(this.ViewPort1, name);
                Teeth.Add(_toothW);
            }
            else
            {
                if (this.Name.Contains("Upper"))
                {
                    if(Window.CustomLowerVP.Teeth.Count > 0)
                    {
                        Window.CustomLowerVP.Teeth[0].HighLightMeasures("nada");
                    }                    
                }
                else if (this.Name.Contains("Lower"))
                {
                    if (Window.CustomUpperVP.Teeth.Count > 0)
                    {
                        Window.CustomUpperVP.Teeth[0].HighLightMeasures("nada");
                    }
                }
                var activeTab = Tmeasures.reportsBox.TabReports.SelectedItem as TabItem;
                // The tooth's own highlight and ShowMeasures are skipped while a tab whose name
                // contains Space is selected, or when the selected item is not a TabItem.
                if (activeTab != null && !activeTab.Name.Contains("Space"))
                {
                    _toothW.HighLightMeasures("null");
                    Window.ShowMeasures = true;
                }
                Window.UpdateMeasureData();
            }
        }
   

        /// <summary>
        /// Starts this arch's spaces curve from the given gum points: they become the curve's
        /// saved points (scene X and Z) in the case folder, and the curve is drawn again from them.
        /// </summary>
        public Task InitializeFromPoints(List<Point3D> points)
        {
            var folder = Path.GetTempPath() + "\\AViewer\\" + Window.caseid + "\\";
            Directory.CreateDirectory(folder);
            var file = folder + (Name.Contains("Upper") ? "pointsUpper.xml" : "pointsLower.xml");
            using (var writer = new FileStream(file, FileMode.Create))
            {
                // An existing file is overwritten, and each point's Y is dropped.
                new System.Xml.Serialization.XmlSerializer(typeof(List<Point>)).Serialize(writer, points.Select(p => new Point(p.X, p.Z)).ToList());
            }
            // The old curve is removed and cleared so DrawCurve builds a new one rather than only
            // showing the old one.
            _curve?.Remove();
            _curve = null;
            DrawCurve();
            // All the work above runs synchronously, so the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// With show false the curve is only hidden and kept for later. Either way, once a curve
        /// exists its length is written to the upper or lower length box, rounded to two decimals
        /// with a dot as the separator.
        /// </summary>
        public void DrawCurve(bool show = true)
        {
            if (show)
            {
                if (_curve == null)
                {
                    // Any Name without Upper is treated as the lower jaw here.
                    if (Name.Contains("Upper"))
                    {
                        _curve = new DrawSpacesCurve(ViewPort1, DrawSpacesCurve.Jaws.UpperJaw, Window.caseid);
                    }
                    else
                    {
                        _curve = new DrawSpacesCurve(ViewPort1, DrawSpacesCurve.Jaws.LowerJaw, Window.caseid);
                    }
                }
                _curve.Show();
            }
            else
            {
                _curve?.Hide();
            }

            if (_curve != null)
            {
                if (Name.Contains("Upper"))
                {
                    Window.reportsBox.TBMaxillaLenght.Text = Math.Round(_curve.Length,2).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    Window.reportsBox.TBMandibleLenght.Text = Math.Round(_curve.Length, 2).ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        public void DrawTeethMessures(bool show = true)
        {
            if (Teeth.Count > 0)
            {
                foreach (var tw in Teeth)
                {
                    tw.Show(show);
                }
            }
        }

        public void HighLightPoint(Point p)
        {
            var highlighted = false;
            if(_curve != null)
            {
                highlighted = _curve.HighLightPoint(p);
            }            

            // A highlighted curve point takes priority over picking a tooth; teeth are picked only
            // once some exist and no new measure is being drawn.
            if (!highlighted && !_drawingMessure && Teeth.Count > 0)
            {
                var visual = ViewPort1.FindNearestVisual(p);

                // The tooth name is the first three characters of the nearest visual's attached
                // Name.
                if(visual != null && AttachedProperties.GetName(visual) is var name && name != null)
                    FindTooth(name.Substring(0, 3));
            }
            
            
        }

        private ToothWidth FindToothByName(String name)
        {
            if(Teeth.Count > 0)
            {
                // Exact, case-sensitive match; the first of any duplicates wins, and null means no
                // match.
                return Teeth.FirstOrDefault(p => p.Name.Equals(name));
            }
            return null;
        }
    }
}

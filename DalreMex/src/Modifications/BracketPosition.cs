/*
 * Restores the points saved for the current case from a text file in the temp folder, shows every
 * second one as a small green sphere, and lets keys nudge a bracket model together with those
 * points. Load runs once, from the constructor, and fills _pointsCaptured and _spheres.
 * TranslateBracket then shifts the model transform, every captured point and the sphere centers by
 * the same step. It relies on sphere k standing for captured point 2k+1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex;
using DalreMex.Modeling;
using HelixToolkit.Wpf;

namespace DalreMex.Modifications
{
    public class BracketPosition
    {
        private readonly MainWindow _mainWindow;
        private readonly HelixViewport3D _viewport3D;
        private GalronexVisual3D _bracket;
        private readonly List<Point3D> _pointsCaptured;
        private GalronexVisual3D _tooth;
        private List<Point3D> _toothHitPoints;
        private List<SphereVisual3D> _spheres;

        public BracketPosition(MainWindow window)
        {
            _pointsCaptured = new List<Point3D>();
            _mainWindow = window;
            _viewport3D = window.ViewPort1;
            _viewport3D.MouseRightButtonDown += Viewport3D_MouseDown;
            _viewport3D.KeyUp += Viewport3D_KeyUp;
            Load();
        }

        private void Viewport3D_KeyUp(object sender, KeyEventArgs e)
        {
            // With no bracket there is nothing to move, so the key is consumed and ignored.
            if (_bracket == null)
            {
                e.Handled = true;
                return;
            }

            // U and J move 0.1 along Y, and K and H move 0.1 along X. Any other key does nothing
            // and is left unhandled.
            switch (e.Key)
            {
                case Key.U:
                    TranslateBracket(new Vector3D(0, 0.1, 0));
                    break;
                case Key.J:
                    TranslateBracket(new Vector3D(0, -0.1, 0));
                    break;
                case Key.K:
                    TranslateBracket(new Vector3D(0.1, 0, 0));
                    break;
                case Key.H:
                    TranslateBracket(new Vector3D(-0.1, 0, 0));
                    break;
            }
        }

        private void Viewport3D_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a press over some visual is acted on and marked handled, so later handlers on
            // the route skip it. Presses on empty space pass through untouched.
            var model3D = _viewport3D.Viewport.FindNearestVisual(e.GetPosition(_viewport3D));
            if (model3D == null)
                return;

            ProcessHitted();

            e.Handled = true;
        }

        private void ProcessHitted()
        {
        }

        public void TranslateBracket(Vector3D dir)
        {
            // The step is composed onto the current transform, so the bracket accumulates every
            // step just like the captured points.
            var matrix = _bracket.Content.Transform != null ? _bracket.Content.Transform.Value : Matrix3D.Identity;
            matrix.Translate(dir);
            _bracket.Content.Transform = new MatrixTransform3D(matrix);
            for (var i = 0; i < _pointsCaptured.Count; i++)
            {
                _pointsCaptured[i] = Point3D.Add(_pointsCaptured[i], dir);
            }

            // Spheres exist only for odd zero-based indices, so j skips the even entries and j / 2
            // picks the sphere, which sends index 3 to sphere 1. If the file was missing,
            // _pointsCaptured is empty and the loop never reads the null _spheres.
            var j = 0;
            foreach (var point in _pointsCaptured)
            {
                if (j % 2 == 0)
                {
                    j++;
                    continue;
                }

                _spheres[j / 2].Center = point;
                j++;
            }
        }

        private void Load()
        {
            // The path is the temp folder plus AViewer and the case id. Without PointsCaptured.txt
            // nothing loads and _spheres stays null.
            var path = Path.GetTempPath() + @"\AViewer\" + _mainWindow.caseid + @"\";

            if (!File.Exists(path + "PointsCaptured.txt")) return;
            var sr = new StreamReader(path + "PointsCaptured.txt");
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                // Each line must hold at least three comma-separated invariant-culture numbers,
                // such as 1.5,-2,0.25. Extra fields are ignored, and a shorter or non-numeric line
                // throws out of the constructor.
                var split = line.Split(',');
                var p = new Point3D
                {
                    X = double.Parse(split[0], CultureInfo.InvariantCulture),
                    Y = double.Parse(split[1], CultureInfo.InvariantCulture),
                    Z = double.Parse(split[2], CultureInfo.InvariantCulture)
                };
                _pointsCaptured.Add(p);
            }

            sr.Close();

            _spheres = new List<SphereVisual3D>(0);
            var i = 0;
            
            foreach (var p in _pointsCaptured)
            {
                // After the increment i is one-based, so i % 2 == 0 keeps the second, fourth and
                // later points, matching the odd zero-based indices in TranslateBracket. Each
                // sphere is named with this one-based number, for example point2.
                i++;
                if (i % 2 == 0)
                {
                    var material = Materials.Green;
                    var sphere = new SphereVisual3D
                    {
                        Material = material,
                        Center = p,
                        Radius = 0.07
                    };

                    AttachedProperties.SetName(sphere, "point" + i);

                    _viewport3D.Children.Add(sphere);
                    _spheres.Add(sphere);
                }
                
            }
        }
    }
}

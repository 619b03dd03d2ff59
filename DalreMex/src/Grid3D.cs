/*
 * Draws a 2D grid of horizontal and vertical lines on a Canvas so that it lines up with the
 * projection of a HelixViewport3D's orthographic camera. Show measures how many pixels one
 * GridWitdh spans on screen, stores that spacing in _step1 and draws the horizontal lines.
 * ShowVertical reuses _step1, so it must be called after Show. Every line carries a name prefix
 * that Hide matches by substring to remove the previous set before redrawing. A spacing of minStep
 * pixels or less draws nothing, and in that case Show clears ShowGrid.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalreMex
{
    class Grid3D
    {
        int _step1;
        int minStep = 8;
        private double _rightMargin;

        public HelixToolkit.Wpf.HelixViewport3D Vp { get; set; }
        public Size Limits { get; set; }
        public double GridWitdh { get; set; }
        public bool ShowGrid { get; set; }

        public double RightMargin
        {
            get { return _rightMargin; }
            // The stored margin is 5 more than the value set, so setting 10 makes the lines stop
            // 15 pixels short of Limits.Width.
            set { _rightMargin = value + 5; }
        }

        public int Show(Canvas myCanvas)
        {
            // The substring "lineH" also matches the "lineH_X_Axis" and "lineH_Y_Axis" lines drawn
            // by DrawCenter, so those are removed too.
            Hide(myCanvas, "lineH");
            var camera = (System.Windows.Media.Media3D.OrthographicCamera)Vp.Camera;
            var pos3 = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(Vp.Viewport, camera.Position);
            var zero3 = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(Vp.Viewport, new System.Windows.Media.Media3D.Point3D(0, 0, 0));
            var d3 = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(Vp.Viewport, new System.Windows.Media.Media3D.Point3D(0, GridWitdh, 0));
            int step = (int)System.Math.Abs(zero3.Y - d3.Y);
            // If the Y axis projects to fewer than minStep pixels, the spacing is measured along
            // the Z axis instead.
            if (step < minStep)
            {
                zero3 = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(Vp.Viewport, new System.Windows.Media.Media3D.Point3D(0, 0, 0));
                d3 = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(Vp.Viewport, new System.Windows.Media.Media3D.Point3D(0, 0, GridWitdh));
                step = (int)System.Math.Abs(zero3.Y - d3.Y);
            }
            // Saved for ShowVertical so that both directions use the same spacing.
            _step1 = step;
            if (step > minStep)
            {
                double aux = pos3.Y / step;
                int y = 0;
                if (pos3.Y > 0)
                {
                    // The first line is offset by the camera's projected Y modulo step, so the
                    // lines follow camera pans; e.g. pos3.Y = 105 and step 20 give y = 5 and lines
                    // at 5, 25, 45 and so on, while a non-positive pos3.Y starts at 0.
                    y = (int)(pos3.Y - System.Math.Truncate(aux) * step);
                }
                ShowGrid = true;
                int count = 0;
                for (int i = y; i < Limits.Height; i += step)
                {
                    count++;
                    if (i > Limits.Height)
                        break;
                    // Every tenth line drawn, counted from the first visible one, is black and the
                    // rest use MainWindow.GridColor; the name lets Hide find the line later.
                    Line firstLine = new Line
                    {
                        Name = "lineH" + System.Math.Abs(i).ToString(),
                        Stroke = (count % 10 == 0) ? new SolidColorBrush(Colors.Black) : MainWindow.GridColor,
                        X1 = 0,
                        X2 = Limits.Width - RightMargin,
                        Y1 = i,
                        Y2 = i,
                        StrokeThickness = 0.5
                    };
                    myCanvas.Children.Add(firstLine);
                }
            }
            else
            {
                ShowGrid = false;
            }
            return step;
        }

        public int ShowVertical(Canvas myCanvas)
        {
            Hide(myCanvas, "lineV");
            var camera = (System.Windows.Media.Media3D.OrthographicCamera)Vp.Camera;
            var pos3 = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(Vp.Viewport, camera.Position);
            // Uses the spacing from the last Show call; before any Show call it is 0, and no lines
            // are drawn.
            int step = _step1;
            if (step > minStep)
            {
                double aux = pos3.X / step;
                int x = 0;
                if (pos3.X > 0)
                {
                    x = (int)(pos3.X - System.Math.Truncate(aux) * step);
                }
                int count = 0;
                for (int i = x; i < Limits.Width - RightMargin; i += step)
                {
                    count++;
                    if (i > Limits.Width)
                        break;
                    Line firstLine = new Line
                    {
                        Name = "lineV" + System.Math.Abs(i).ToString(),
                        Stroke = (count % 10 == 0) ? new SolidColorBrush(Colors.Black) : MainWindow.GridColor,
                        X1 = i,
                        X2 = i,
                        Y1 = 0,
                        Y2 = Limits.Height,
                        StrokeThickness = 0.5
                    };
                    myCanvas.Children.Add(firstLine);
                }
            }
            return step;
        }

        public static void Hide(Canvas myCanvas, string name)
        {
            var removeThese = new List<Line>();
            // Matches are collected first and removed afterwards, because removing from Children
            // while enumerating it would alter the collection being iterated.
            foreach (var child in myCanvas.Children)
            {
                var rect = child as Line;
                if (rect == null) continue;
                if (rect.Name.Contains(name))
                    removeThese.Add(rect);
            }
            foreach (var remove in removeThese)
            {
                myCanvas.Children.Remove(remove);
            }
        }

        /// <summary>
        /// Draws a red cross at the canvas centre with arms reaching step pixels to either side,
        /// after removing earlier lines whose names contain "Axis".
        /// </summary>
        void DrawCenter(Canvas myCanvas, double step)
        {
            Hide(myCanvas, "Axis");
            var pos3 = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(Vp.Viewport, new System.Windows.Media.Media3D.Point3D(0, 0, 0));
            Point zero = new Point(myCanvas.ActualWidth / 2, myCanvas.ActualHeight / 2);
            Line H_X_Line = new Line
            {
                Name = "lineH_X_Axis",
                Stroke = Brushes.Red,
                X1 = zero.X - step,
                X2 = zero.X + step,
                Y1 = zero.Y,
                Y2 = zero.Y,
                StrokeThickness = 1
            };
            Line H_Y_Line = new Line
            {
                Name = "lineH_Y_Axis",
                Stroke = Brushes.Red,
                X1 = zero.X,
                X2 = zero.X,
                Y1 = zero.Y - step,
                Y2 = zero.Y + step,
                StrokeThickness = 1
            };
            myCanvas.Children.Add(H_X_Line);
            myCanvas.Children.Add(H_Y_Line);
        }


    }
}

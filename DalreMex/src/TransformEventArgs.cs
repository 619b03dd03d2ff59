/*
 * Builds the event data for one step of moving or rotating a model in a screen direction. The
 * constructor needs Viewport set first, because both axis methods map screen points through it.
 * The main window must be a MainWindow, because its MovementsSpeed scales the step. For a
 * translation the result is a unit vector along the screen direction times the speed. For a
 * rotation, GetRotateAxis also sets RotationAngle to plus or minus the speed and returns the axis,
 * which the constructor then scales by the speed as well.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using GarroLix.Tools;
using HelixToolkit.Wpf;

namespace DalreMex
{
    public class TransformEventArgs : EventArgs
    {
        public Vector3D TranslateVector3D { get; set; }
        public Viewport3D Viewport { get; set; }
        public TransformType TransformType { get; set; }

        public double RotationAngle { get; set; }
        public Direction Direction { get; set; }
        public TransformationOption TransformationOption { get; set; }

        public bool Manual { get; set; }


        /// <summary>
        /// For example, with a speed of 2 and Direction.Right, a translation yields a length-2
        /// vector pointing toward screen right in world space.
        /// </summary>
        public TransformEventArgs(Direction dir, TransformType type, Viewport3D viewport, TransformationOption transformationOption, ModelTypes modelType)
        {
            Viewport = viewport; 
            double factor = ((MainWindow)System.Windows.Application.Current.MainWindow).MovementsSpeed;
            var translate = (type == TransformType.Translate) ? GetTranslateAxis(dir) : GetRotateAxis(dir);
            translate *= factor;
            TranslateVector3D = translate;
            TransformType = type;
            Direction = dir;
            TransformationOption = transformationOption;
            ModelType = modelType;
        }

        public ModelTypes ModelType { get; set; }

        /// <summary>
        /// Picks the axis at right angles on screen to the move. Up and Down rotate about the
        /// screen-right axis, each diagonal about the other diagonal, and Left and Right about the
        /// camera's look direction, which turns the model within the screen plane. The sign of
        /// RotationAngle sets the turn, so Up gives minus the speed and Down gives plus the speed.
        /// A direction not listed keeps RotationAngle unchanged and uses its own translate axis.
        /// </summary>
        public Vector3D GetRotateAxis(Direction dir)
        {
            double factor = ((MainWindow)System.Windows.Application.Current.MainWindow).MovementsSpeed;
            var oposite = dir;
            switch (dir)
            {
                case Direction.UpLeft:
                    oposite = Direction.UpRight;
                    RotationAngle = (-1) * factor;
                    break;
                case Direction.DownRight:
                    oposite = Direction.UpRight;
                    RotationAngle = 1 * factor;
                    break;
                case Direction.UpRight:
                    oposite = Direction.UpLeft;
                    RotationAngle = 1 * factor;
                    break;
                case Direction.DownLeft:
                    oposite = Direction.UpLeft;
                    RotationAngle = (-1) * factor;
                    break;
                case Direction.Up:
                    oposite = Direction.Right;
                    RotationAngle = (-1) * factor;
                    break;
                case Direction.Down:
                    oposite = Direction.Right;
                    RotationAngle = 1 * factor;
                    break;
                case Direction.Right:
                    RotationAngle = 1 * factor;
                    break;
                case Direction.Left:
                    RotationAngle = (-1) * factor;
                    break;
            }
            var governingAxis = GetTranslateAxis(oposite);
            if (dir == Direction.Left || dir == Direction.Right)
                governingAxis = (Viewport.Camera as ProjectionCamera).LookDirection;
            return governingAxis;
        }

        /// <summary>
        /// Maps two viewport points to 3D with Point2DtoPoint3D and returns the normalized
        /// difference of their near-plane points, which is the world direction of that screen move.
        /// Screen y grows downward, so Up runs from (0,1) to (0,0), and DownLeft runs from (1,-1)
        /// to (0,0), which is left and down.
        /// </summary>
        public Vector3D GetTranslateAxis(Direction dir)
        {
            Point3D pt1Near = default(Point3D), pt1Far = default(Point3D), pt2Near = default(Point3D), pt2Far = default(Point3D);

            switch (dir)
            {
                case Direction.Up:
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 1), out pt1Near, out pt1Far);
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 0), out pt2Near, out pt2Far);
                    break;
                case Direction.Down:
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 0), out pt1Near, out pt1Far);
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 1), out pt2Near, out pt2Far);
                    break;
                case Direction.Left:
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(1, 0), out pt1Near, out pt1Far);
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 0), out pt2Near, out pt2Far);
                    break;
                case Direction.Right:
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 0), out pt1Near, out pt1Far);
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(1, 0), out pt2Near, out pt2Far);
                    break;
                case Direction.UpLeft:
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(1, 1), out pt1Near, out pt1Far);
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 0), out pt2Near, out pt2Far);
                    break;
                case Direction.DownRight:
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 0), out pt1Near, out pt1Far);
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(1, 1), out pt2Near, out pt2Far);
                    break;
                case Direction.DownLeft:
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(1, -1), out pt1Near, out pt1Far);
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 0), out pt2Near, out pt2Far);
                    break;
                case Direction.UpRight:
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(0, 0), out pt1Near, out pt1Far);
                    Viewport3DHelper.Point2DtoPoint3D(Viewport, new Point(1, -1), out pt2Near, out pt2Far);
                    break;
                // Any other direction leaves both points at the origin, and normalizing the zero
                // delta gives NaN components.
                default:
                    break;
            }



            var delta = pt2Near - pt1Near;
            delta.Normalize();
            return delta;
        }
    }
}

/*
 * Event arguments describing a picked 3D visual: the mouse event that picked it, a vector and,
 * when known, the hit point, the mesh position index and the raw WPF ray hit result.
 */
using System;
using System.Windows.Input;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public class VisualSelectedEventArgs : EventArgs
    {
        public Visual3D SelectedVisual { get; set; }
        public MouseEventArgs MouseButtonEventArgs { get; set; }
        public Vector3D Vector { get; set; }


        /// <summary>
        /// Copies each argument into its property unchanged; the point and index may be null.
        /// </summary>
        public VisualSelectedEventArgs(Visual3D selectedVisual, MouseEventArgs mouseButtonEventArgs, Vector3D vector, Point3D? point, int? positionIndex,RayMeshGeometry3DHitTestResult hit)
        {
            SelectedVisual = selectedVisual;
            MouseButtonEventArgs = mouseButtonEventArgs;
            Vector = vector;
            Point = point;
            PositionIndex = positionIndex;
            Hit = hit;
        }

        public RayMeshGeometry3DHitTestResult Hit { get; set; }

        public int? PositionIndex { get; set; }

        public Point3D? Point { get; set; }
    }
}

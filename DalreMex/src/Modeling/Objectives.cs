/*
 * Wraps one Transform3D; Aligner keeps a linked list of these plus a single current one.
 */
using GarroLix.Modeling;
using System.Windows.Media.Effects;
using DigitalRune.Geometry;
using System.Windows.Media.Media3D;
using DigitalRune.Mathematics.Algebra;

namespace DalreMex.Modeling
{
    public class Objectives
    {
        public Transform3D Transformation { get; set; }

        public Objectives()
        {

        }

    }
}

/*
 * Holds one aligner step for a tooth: an accumulated transformation matrix, speed limits and
 * motion values, and a reference to the tooth it belongs to. The transformation starts as identity
 * and grows as further matrices are multiplied in. Its key is not stored but comes from its
 * position in the tooth's aligner list.
 */
using System;
using GarroLix.Common;
using TorviLio;
using g3;
using Newtonsoft.Json.Linq;

namespace GarroLix.Modeling
{
    public class Aligner
    {
        public Matrix4f Transformation { get; set; }

        public Matrix4f RotationAngulationTransformation { get; set; }
        public Matrix4f TranslationTransformation { get; set; }

        public double Speed { get; set; }
        public double TorqueUp { get; set; }
        public double CrownTip { get; set; }
        public double Rotate { get; set; }
        public Aligner Value => this;
        public bool IsSetup { get; set; }
        public double MaxSpeed { get; set; }
        public double MaxRotationAngulationSpeed { get; set; }
        public double MaxTranslationSpeed { get; set; }
        public double TranslationMultiplyer { get; set; }

        public double AngulationRotationSpeed
        {
            get; set;
        }

        public double TranslationSpeed
        {
            get; set;
        }

        public Tooth MyTooth { get; set; }

        /// <summary>
        /// Derived from position, not stored: the aligner at index 2 in MyTooth.Aligners gets key
        /// 200. Inserting or removing an earlier aligner changes this key, and MyTooth must be set
        /// or this throws.
        /// </summary>
        public int Key => MyTooth.Aligners.IndexOf(this) * 100;

        public void AddTransformation(Matrix4f transform)
        {
            // Composes in place on the right; matrix products depend on order, so adding b then c
            // yields Transformation*b*c, not Transformation*c*b.
            Transformation *= transform;
        }
        public Aligner(int key, Tooth myTooth)
        {
            MaxSpeed = 0.25;
            MaxRotationAngulationSpeed =0.25;
            MaxTranslationSpeed = 0.25;
            TranslationMultiplyer = 1;
            Speed = 0;
            Transformation = Matrix4f.Identity;
            MyTooth = myTooth;
        }
        public Aligner(Tooth myTooth)
        {
            MaxSpeed = 0.25;
            MaxRotationAngulationSpeed = 0.25;
            MaxTranslationSpeed = 0.25;

            TranslationMultiplyer = 1;
            Speed = 0;
            Transformation = Matrix4f.Identity;
            MyTooth = myTooth;
        }
    }
}

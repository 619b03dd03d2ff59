/*
 * Holds per-direction movement limits for a tooth, one value for each sense of intrusion,
 * translation, rotation, angulation and inclination. It also has aggregate speed, ratio,
 * translation-speed and rotation-speed fields; Aligner copies only the twelve directional values.
 */
using System;

namespace DalreMex.Modeling
{
    public class MaxSpeedData
    {
        public Double Intrude { get; set; }
        public Double Extrude { get; set; }
        public Double TranslationBuccal { get; set; }
        public Double TranslationLingual { get; set; }
        public Double TranslationMesial { get; set; }
        public Double TranslationDistal { get; set; }
        public Double RotationMesial { get; set; }
        public Double RotationDistal { get; set; }
        public Double AngulationMesial { get; set; }
        public Double AngulationDistal { get; set; }
        public Double InclinationBuccal { get; set; }
        public Double InclinationLingual { get; set; }
        public Double Speed { get; set; }
        public Double SpeedRatio { get; set; }
        public double TranslationSpeed { get; set; }
        public double RotationSpeed { get; set; }
    }
}

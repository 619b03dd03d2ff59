/*
 * Holds one set of aligner settings in two shapes. AlignerSetup stores the transform as a g3
 * Matrix4f, and AlignerSetupString stores it as a string. ToRevision turns the string shape into
 * the matrix shape. Only the Aligner value is converted, through the ToMatrix4f extension; every
 * other property is copied across unchanged.
 */
using GarroLix.Extensions;
using g3;
using Newtonsoft.Json;

namespace GarroLix.Revision
{
	public class AlignerSetup
	{
		#region Public Properties
		public Matrix4f Aligner { get; set; }
		public double Speed { get; set; }
		public bool IsSetup { get; set; }
		public double MaxSpeed { get; set; }
		public double MaxRotationAngulationSpeed { get; set; }
		public double MaxTranslationSpeed { get; set; }
		public double TranslationMultiplyer { get; set; }
		/// <summary>
		/// These two speeds are nullable, so "not set" stays separate from an explicit zero. The
		/// nulls survive the conversion in ToRevision.
		/// </summary>
		public double? TranslationSpeed { get; set; }
		public double? AngulationRotationSpeed { get; set; }
		public double Rotate { get; set; }
		public double CrownTip { get; set; }
		public double TorqueUp { get; set; }
		#endregion
	}

	public class AlignerSetupString
	{
		#region Public Properties
		public string Aligner { get; set; }
		public double Speed { get; set; }
		public bool IsSetup { get; set; }
		public double MaxSpeed { get; set; }
		public double MaxRotationAngulationSpeed { get; set; }
		public double MaxTranslationSpeed { get; set; }
		public double TranslationMultiplyer { get; set; }
		public double? TranslationSpeed { get; set; }
		public double? AngulationRotationSpeed { get; set; }
		public double Rotate { get; set; }
		public double CrownTip { get; set; }
		public double TorqueUp { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Copies the properties one by one. A property added to both classes must also be added
		/// here, or it comes out as its default after conversion.
		/// </summary>
		public AlignerSetup ToRevision()
		{
			return new AlignerSetup
			{
				Aligner = Aligner.ToMatrix4f(),
				AngulationRotationSpeed = AngulationRotationSpeed,
				CrownTip = CrownTip,
				IsSetup = IsSetup,
				MaxRotationAngulationSpeed = MaxRotationAngulationSpeed,
				MaxSpeed = MaxSpeed,
				MaxTranslationSpeed = MaxTranslationSpeed,
				Rotate = Rotate,
				Speed = Speed,
				TorqueUp = TorqueUp,
				TranslationMultiplyer = TranslationMultiplyer,
				TranslationSpeed = TranslationSpeed
			};
		}
		#endregion
	}
}

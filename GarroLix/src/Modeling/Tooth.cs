/*
 * Holds one tooth's identity, its per-stage aligner transforms, gum points and attachments.
 * LoadCloudRevision fills the object from a string-based revision record and appends the aligners
 * in stage order. GetAlignerTransform and GetDeltaAlignerTransform then read that list by position
 * and clamp indexes past the end to the last stage. Both treat stage 0 and all-zero matrices as
 * identity. GetAlignerTransform also stores its result in the inherited CurrentTransformation.
 * Each LoadCloudRevision call adds to the existing Aligners and Attachments and does not replace
 * them.
 */
using GarroLix;
using GarroLix.Revision;
using GarroLix.Revision.Interfaces;
using TorviLio;
using g3;
using SyviNor.Models.ApiTools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarroLix.Modeling
{
	/// <summary>
	/// Objeto que almacena todo lo asociado a un diente
	/// </summary>
	public class Tooth : ModelCommon, ICloudSaveable
	{
		#region Public Properties
		public string ToothId { get; set; }
		public int ToothIdIndex { get; private set; } //Ordinal value in the arch
		/// <summary>
		/// Set from the loaded revision only when it lies in 1 to 32; otherwise it is looked up in
		/// ADATeethNumering by ToothId.
		/// </summary>
		public int ADAToothIdIndex { get; set; }
		public bool Extracted { get; set; }
		public bool IsPontic { get; set; }
		public AlignersLinkedList Aligners { get; set; }
		public IDictionary<int, GumPoint> GumPoints { get; set; }
		public IDictionary<int, GumPoint> OriginalGumPoints { get; set; }
		public List<Vector3d> ToothEdge { get; set; }
		public IDictionary<int, Vector3d> ReChargedToothEdge { get; set; }
		public double MaxDistanceGumPoints { get; set; }
		public List<Attachment> Attachments { get; set; }
		public string ObjectName { get; set; }
		public Matrix4f AxisTransformation { get; set; }
		public Matrix4f TagTransform { get; set; }
		#endregion Public Properties

		#region Private Fields
		private GalronexLog _logger = GalronexLog.Instance;
		#endregion Private Fields

		/// <summary>
		/// Aligners gets a back-reference to this tooth, and CurrentTransformation starts at
		/// identity, so GetAlignerTransform returns identity while no aligners are loaded.
		/// </summary>
		public Tooth()
		{
			Aligners = new AlignersLinkedList(this);
			CurrentTransformation = Matrix4f.Identity;
			Attachments = new List<Attachment>();
		}

		#region Public Methods

		/// <summary>
		/// Example: with 5 stages, index 9 is clamped to 4 and returns stage 4's matrix. Index 0
		/// always yields identity, even when stage 0 holds a non-zero matrix.
		/// </summary>
		public Matrix4f GetAlignerTransform(int alignerIndex)
		{
			if (Aligners.Any())
			{
				if (alignerIndex > 0 && alignerIndex >= Aligners.Count)
				{
					alignerIndex = Aligners.Count - 1;
				}

				// Side effect: this overwrites the shared CurrentTransformation that later calls
				// fall back to when Aligners is empty.
				CurrentTransformation = Aligners.ElementAt(alignerIndex).Transformation;
				if (CurrentTransformation.Equals(Matrix4f.Zero) || alignerIndex == 0) CurrentTransformation = Matrix4f.Identity;
			}
			return CurrentTransformation;
		}

		/// <summary>
		/// Returns the movement from the previous stage to the requested one. For example, with 3
		/// stages, index 7 is clamped to 2 and the method returns inverse(stage 1) * stage 2.
		/// Unlike GetAlignerTransform, it leaves CurrentTransformation untouched.
		/// </summary>
		public Matrix4f GetDeltaAlignerTransform(int alignerIndex)
		{
			if (alignerIndex == 0) return Matrix4f.Identity;

			if (Aligners.Any())
			{
				if (alignerIndex > 0 && alignerIndex >= Aligners.Count)
				{
					alignerIndex = Aligners.Count - 1;
				}
				// Clamping reaches 0 when only one stage exists, and there is no earlier stage to
				// measure from.
				if (alignerIndex == 0) return Matrix4f.Identity;

				var currentAlignerTransform = Aligners.ElementAt(alignerIndex).Transformation;
				if (currentAlignerTransform.Equals(Matrix4f.Zero)) currentAlignerTransform = Matrix4f.Identity;

				// Reads stage alignerIndex - 1, which exists because alignerIndex is at least 1 here.
				var prevAlignerTransform = Aligners.ElementAt(alignerIndex - 1).Transformation;
				if (prevAlignerTransform.Equals(Matrix4f.Zero)) prevAlignerTransform = Matrix4f.Identity;

				// Row vectors: a point at the previous stage times the result lands at this stage.
				return prevAlignerTransform.Inverse() * currentAlignerTransform;
			}
			else return Matrix4f.Identity;
		}

		/// <summary>
		/// Only a CloudToothRevisionStrings record is converted; null or any other type leaves the
		/// tooth unchanged. Exceptions are rethrown with their stack intact.
		/// </summary>
		public void LoadCloudRevision(object revision)
		{
			try
			{
				CloudToothRevision toothRevision = null;

				if (revision is CloudToothRevisionStrings)
				{
					toothRevision = (revision as CloudToothRevisionStrings).ToRevision();
				}

				if (toothRevision != null)
				{
					ToothId = toothRevision.ToothId;
					ToothIdIndex = toothRevision.ToothIdIndex;
					// Example: a stored value of 0 with ToothId "UL1" gives 9. A ToothId that is
					// not in the table makes the dictionary indexer throw KeyNotFoundException.
					if (toothRevision.ADAToothIdIndex > 0 && toothRevision.ADAToothIdIndex < 33) ADAToothIdIndex = toothRevision.ADAToothIdIndex;
					else if (!string.IsNullOrEmpty(ToothId)) ADAToothIdIndex = ADATeethNumering[ToothId];

					// Replaces any earlier list with a single entry, the post-treatment transform.
					RevisedTransformationList = new List<Matrix4f> { toothRevision.PostTreatmentTransform3D };
					Extracted = toothRevision.Extracted;
					IsPontic = toothRevision.IsPontic;
					AxisTransformation = toothRevision.AxisTransformation;
					// The revision's TagTransform is nullable; both null and an all-zero matrix
					// become identity.
					if (toothRevision.TagTransform == null || toothRevision.TagTransform.Equals(Matrix4f.Zero)) TagTransform = Matrix4f.Identity; else TagTransform = toothRevision.TagTransform.Value;

					if (toothRevision.Aligners != null)
					{
						// Sorting by key appends the stages in ascending order, which the
						// positional ElementAt lookups in the transform getters rely on.
						foreach (var kvp in toothRevision.Aligners.OrderBy(p => p.Key))
						{
							// Missing speeds default to 0. Speed limits of zero or less fall back
							// to 0.25, and a non-positive multiplier falls back to 1.
							Aligners.AddLast(new Aligner(kvp.Key, this)
							{
								Speed = kvp.Value.Speed,
								TranslationSpeed = kvp.Value.TranslationSpeed ?? 0,
								AngulationRotationSpeed = kvp.Value.AngulationRotationSpeed ?? 0,
								Transformation = kvp.Value.Aligner,
								IsSetup = kvp.Value.IsSetup,
								MaxSpeed = kvp.Value.MaxSpeed > 0 ? kvp.Value.MaxSpeed : 0.25,
								MaxRotationAngulationSpeed = kvp.Value.MaxRotationAngulationSpeed > 0 ? kvp.Value.MaxRotationAngulationSpeed : 0.25,
								MaxTranslationSpeed = kvp.Value.MaxTranslationSpeed > 0 ? kvp.Value.MaxTranslationSpeed : 0.25,
								TranslationMultiplyer = kvp.Value.TranslationMultiplyer > 0 ? kvp.Value.TranslationMultiplyer : 1,
								Rotate = kvp.Value.Rotate,
								CrownTip = kvp.Value.CrownTip,
								TorqueUp = kvp.Value.TorqueUp
							});
						}
					}


					// The revision's attachment collection is iterated without a null check, so it
					// must be non-null here.
					foreach (var attachment in toothRevision.Attachments)
					{
						Attachment newAttachment = new Attachment(attachment.File)
						{
							PreTreatmentTransform3D = attachment.Transform,
							StartStage = attachment.StartStage,
							ChangedDirection = true,
							Penetration = attachment.Penetration,
							BracketPointsFromApi = attachment.BracketPoints
						};
						// An attachment whose model did not load is skipped and only logged as a
						// warning.
						if (newAttachment.Model != null)
						{
							Attachments.Add(newAttachment);
						}
						else
						{
							_logger.Log("Attachment " + attachment.File + " is missing", LoggingLevel.WARNING, true);
						}

					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Counts the stages with positive Speed rather than finding the position of the last one.
		/// For example, speeds 0, 0.2, 0, 0.3 give 2.
		/// </summary>
		public int GetLastAlignerIndex()
		{
			var last = 0;
			foreach (var aligner in Aligners)
			{
				if (aligner.Value.Speed > 0) last++;
			}

			return last;
		}

		public CloudItemRevision GetCloudRevision()
		{
			return null;
		}

		public void RemoveCloudRevision()
		{
		}

		public string GetGeometryId()
		{
			return null;
		}

		/// <summary>
		/// Maps quadrant codes to numbers 1 to 32, running from upper right to upper left and then
		/// from lower left to lower right; it is the fallback used when loading.
		/// </summary>
		public static readonly Dictionary<string, int> ADATeethNumering = new Dictionary<string, int>
		{
			{"UR8",1 },
			{"UR7",2 },
			{"UR6",3 },
			{"UR5",4 },
			{"UR4",5 },
			{"UR3",6 },
			{"UR2",7 },
			{"UR1",8 },
			{"UL1",9 },
			{"UL2",10 },
			{"UL3",11 },
			{"UL4",12 },
			{"UL5",13 },
			{"UL6",14 },
			{"UL7",15 },
			{"UL8",16 },
			{"LL8",17 },
			{"LL7",18 },
			{"LL6",19 },
			{"LL5",20 },
			{"LL4",21 },
			{"LL3",22 },
			{"LL2",23 },
			{"LL1",24 },
			{"LR1",25 },
			{"LR2",26 },
			{"LR3",27 },
			{"LR4",28 },
			{"LR5",29 },
			{"LR6",30 },
			{"LR7",31 },
			{"LR8",32 }
		};

		#endregion Public Methods

		#region ICloudSaveable

		/// <summary>
		/// The arithmetic mean of the model's vertices. The cast throws InvalidCastException if
		/// Model is not a DMesh3, and a mesh with no vertices gives NaN components.
		/// </summary>
		public Vector3d Center
		{
			get
			{
				Vector3d sum = new Vector3d();
				var mesh = (DMesh3)Model;

				foreach (var ind in mesh.VertexIndices())
				{
					sum += mesh.GetVertex(ind);
				}

				return new Vector3d(sum.x / mesh.VertexCount, sum.y / mesh.VertexCount, sum.z / mesh.VertexCount);
			}
		}

		#endregion ICloudSaveable
	}
}

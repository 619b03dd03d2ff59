/*
 * Enumerates tooth movement directions and a set of named actions; None comes first in Directions,
 * so it is that enum's zero and default value.
 */
namespace GarroLix.Modeling
{
	public enum Directions
	{
		None,
		Intrude,
		Extrude,
		Distal,
		Mesial,
		Lingual,
		Buccal,
		Rot_Distal,
		Rot_Mesial,
		Tip_Distal,
		Tip_Mesial,
		Torque_Out,
		Torque_In,
		RotateClockwise,
		RotateAntiClockwise
	}

	public enum Actions
	{
		Rotate,
		Intrude,
		Extrude,
		Mesialize,
		Distalize,
		Buccalize,
		Lingualize,
		Extract,
		RemoveAttachments,
		Message,
		Next,
		Previous,
		Simulate,
		Split,
		FindAttachment,
		Save,
		Press_Key
	}
}

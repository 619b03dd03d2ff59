namespace GarroLix.Tools
{
	/// <summary>
	/// Explicit values; numbering is part of the contract.
	/// </summary>
	public enum Arches
	{
		Upper = 0,
		Lower = 1,
		Both = 2,
		None = 3
	}

	public enum ModelTypes
	{
		Bracket,
		Tooth,
		Base,
		Jig,
		Root,
		TemporaryRoot,
		Wire,
		WirePlane,
		Gum,
		Alb,
		Print,
		PostTreatmentSetup,
		CustomJig,
		ToothBox,
		CbctBone,
		CbctRoot,
		// Model kinds the application names when it builds or filters models.
		Occlusal,
		Final,
		Initial,
		TeethRigid,
		Stl,
		Cbct
	}

	public enum ModelStatuses
	{
		DSM,
		Pre,
		Post
	}
}

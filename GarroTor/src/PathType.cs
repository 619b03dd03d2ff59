namespace GarroTor {
/// <summary>
/// Chooses how an output path is formed.
/// </summary>
public enum PathType
{
	/// <summary>
	/// The default path type based on the filename of the form items and arch of the form item.
	/// </summary>
	StandardPath,
	/// <summary>
	/// A fully qualified path of the form items.
	/// </summary>
	ExactPath,
}
}

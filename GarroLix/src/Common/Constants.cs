/*
 * Fixed vertex attribute slot numbers 0 to 3, and the two mesh placement options.
 */
using g3;

namespace GarroLix.Common
{
	public static class VertexAttributes
	{
		public const uint Position = 0;
		public const uint Color = 1;
		public const uint Normal = 2;
		public const uint TexCoord = 3;
	}
}

namespace GarroLix
{
	public enum MeshPosition
	{
		Centered,
		DownVertical
	}
}

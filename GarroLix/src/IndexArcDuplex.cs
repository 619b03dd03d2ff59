/*
 * Pairs an aligner stage index with the arch it belongs to.
 */
using GarroLix.Tools;
using g3;

namespace GarroLix
{
	public struct IndexArcDuplex
	{
		public int AlignerIndex;
		public Arches Arch;
	}
}

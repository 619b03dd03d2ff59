/*
 * Holds a cloud revision with an active flag and sequence mode for undo.
 */
using Galronex.Drawing;

namespace DalreMex
{
    public class UndoCloudRevision
    {
        public bool Active { get; set; }
        public int SeqMode { get; set; }
        public CloudRevision CloudRevision { get; set; }
    }
}

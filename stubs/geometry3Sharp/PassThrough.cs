// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
// Pass-through stand-ins: g3.Reducer (mesh reduction) and gs.MeshAutoRepair do no work and leave the mesh as it is.
namespace g3
{
    public class Reducer : MeshRefinerBase
    {
        public Reducer(DMesh3 m) : base(m) { }

        public void ReduceToTriangleCount(int nCount) { }

        public void ReduceToEdgeLength(double minEdgeLen) { }
    }
}

namespace gs
{
    using g3;

    public class MeshAutoRepair
    {
        public DMesh3 Mesh;

        public MeshAutoRepair(DMesh3 mesh3) { Mesh = mesh3; }

        public bool Apply() => true;
    }
}

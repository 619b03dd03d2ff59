/*
 * Bundles the aligner, gum and left and right tooth meshes with AABB trees for spatial queries;
 * nothing here builds the trees or keeps them matched to their meshes.
 */
using g3;

namespace GarroLix.Tools
{
    public class StTrimLineToSearch
    {
      public  DMesh3 alignerMesh { get; set; }
      public  DMesh3 gumMesh { get; set; }
      public DMesh3 toothMeshLeft { get; set; }
      public DMesh3 toothMeshRigth { get; set; }
      public DMeshAABBTree3 spatialQToothLeft { get; set; }
      public DMeshAABBTree3 spatialQToothRigth { get; set; }
      public DMeshAABBTree3 spatialQAligner { get; set; }
      public DMeshAABBTree3 spatialQGum { get; set; }
    }
}

/*
 * Abstract base for Base and AutomationBar: the meshes, material, texture coordinates and
 * transforms used at run time, plus data that identifies the object. The run-time fields are
 * NonSerialized, so serialization keeps only CaseId, Name, Index, Arch and ObjectId.
 */
using System;
using System.Collections.Generic;
using GarroLix.Common;
using GarroLix.Tools;
using g3;

namespace GarroLix.Modeling
{
    [Serializable]
    public abstract class ModelCommon
    {
        [NonSerialized] public Material Material;

        [NonSerialized] public DMesh3Splitteable Model;

        [NonSerialized] public DMesh3 ReducedModel;

        [NonSerialized] public DMesh3Splitteable OriginalModel;

        [NonSerialized] public DMesh3Splitteable ModifiedModel;

        [NonSerialized] public DMesh3Splitteable CuttedModel;

        [NonSerialized] public List<Vector2f> TexturesCoordinates;

        [NonSerialized] public List<Matrix4f> RevisedTransformationList;

        [NonSerialized] public Matrix4f CurrentTransformation;

        public int CaseId { get; set; }

        public string Name { get; set; }

        public int Index { get; set; }


        public Arches Arch { get; set; }

        public string ObjectId { get; set; }
    }
}

/*
 * Describes one 3D model record: its storage location and blob handle, download ordering, arch and
 * type, and display settings such as opacity, visibility and transform. Members marked JsonIgnore,
 * including the ALB file, model list, blob, metadata and transformation, are not serialized and
 * have to be set again after loading. The constructor calls Initialize for defaults: fully opaque,
 * hidden, setup number 1, not a report, and an empty model list. Clone returns a new record with
 * each settable member assigned from this one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using DalreMex.ALB;
using GarroLix.Tools;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;

namespace DalreMex.Modeling
{
    public class TheModel : ICloneable
    {
        [JsonIgnore] public AlbFile ALBFile;
        public int Number { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
        public int SetupNumber { get; set; }

        public string Path { get; set; }
        public DateTimeOffset? ModifiedDate { get; set; }
        /// <summary>
        /// Reads through Models, so it fails if Models has been set to null; Initialize gives it an
        /// empty list.
        /// </summary>
        [JsonIgnore] public List<GalronexVisual3D> ModelVisual => Models.Model3DVisual;
        [JsonIgnore] public ModelList Models { get; set; }
        public bool Visible { get; set; }

        public Uri URI { get; set; }
        [JsonIgnore] public CloudBlockBlob Blob { get; set; }
        [JsonIgnore] public IDictionary<string, string> Metadata { get; set; }
        public bool Downloaded { get; set; }

        public double Opacity { get; set; }
        public int Section { get; set; }
        public int DownloadOrder { get; set; }


        public Arches Arch { get; set; }

        public ModelTypes ModelType { get; set; }


        public TheModel()
        {
            Initialize();
        }

        /// <summary>
        /// Public, so calling it again resets opacity, visibility, setup number and report flag and
        /// discards the current model list, leaving the other members unchanged.
        /// </summary>
        public void Initialize()
        {
            Opacity = 1;
            Visible = false;
            SetupNumber = 1;
            IsReport = false;
            Models = new ModelList();
        }

        public object Clone()
        {
            // The object initializer runs after the constructor, so the empty list from Initialize
            // is replaced by this record's Models. Reference-typed values such as Blob, Metadata,
            // URI and Transformation end up shared by both records.
            return new TheModel
            {
                ALBFile = ALBFile,
                Arch = Arch,
                Blob = Blob,
                Downloaded = Downloaded,
                DownloadOrder = DownloadOrder,
                IsReport = IsReport,
                Metadata = Metadata,
                Models = Models,
                ModelType = ModelType,
                ModifiedDate = ModifiedDate,
                Name = Name,
                Number = Number,
                Opacity = Opacity,
                Path = Path,
                Section = Section,
                SetupNumber = SetupNumber,
                Transformation = Transformation,
                URI = URI,
                Version = Version,
                Visible = Visible
            };
        }

        public bool IsReport { get; set; }

        [JsonIgnore] public Transform3D Transformation { get; set; }
    }
}

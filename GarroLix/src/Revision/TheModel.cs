/*
 * Holds one model's metadata and display settings for JSON serialization, with defaults set by
 * Initialize.
 */
using GarroLix.Tools;
using TorviLio.Project;
using Newtonsoft.Json;
using System;

namespace GarroLix.Revision
{
    public class TheModel
    {
        /// <summary>
        /// Excluded from JSON, so after deserialization this stays null unless assigned.
        /// </summary>
        [JsonIgnore]
        public AlbFile ALBFile;

        public int Number { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
        public int SetupNumber { get; set; }
        public string Path { get; set; }
        public Nullable<DateTimeOffset> ModifiedDate { get; set; }

        /// <summary>
        /// Also excluded from JSON, so a deserialized model keeps the empty list Initialize
        /// creates.
        /// </summary>
        [JsonIgnore]
        public ModelList Models { get; set; }

        public bool Visible { get; set; }
        public Uri URI { get; set; }
        public double Opacity { get; set; }
        public int Section { get; set; }
        public int DownloadOrder { get; set; }
        public Arches Arch { get; set; }
        public ModelTypes ModelType { get; set; }
        public bool IsReport { get; set; }
        public TheModel()
        {
            Initialize();
        }

        /// <summary>
        /// Calling this later resets Opacity, Visible, SetupNumber and IsReport, and replaces
        /// Models with a new empty list.
        /// </summary>
        public void Initialize()
        {
            Opacity = 1.0;
            Visible = false;
            SetupNumber = 1;
            IsReport = false;
            Models = new ModelList();
        }
    }
}

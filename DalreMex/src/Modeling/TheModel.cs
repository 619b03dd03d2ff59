/*
 * Holds wire data marked for data-contract serialization, and a list of models that can be looked
 * up by name and have opacity or visibility changed in bulk. Only members marked DataMember are
 * serialized by DataContractSerializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarroLix.Meshing;
using System.Windows.Media.Media3D;
using TorviLio.Modeling;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using GarroTor;
using System.Runtime.Serialization;


namespace DalreMex.Modeling
{
    [DataContract]
    public class WireData
    {
        [DataMember]
        public ArchWireData UpperWire { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public ArchWireData WireDataValues { get; set; }
        [DataMember]
        public IDictionary<string, ArchWireData> SetupList { get; set; }
    }

    public class FileList
    {
        public FileList()
        {
            Models = new List<TheModel>();
        }
        /// <summary>
        /// Compares lowercased names, so lookup ignores case. It returns null when no model matches
        /// and throws if name is null.
        /// </summary>
        public TheModel this[string name]
        {

            get
            {
                return Models.FirstOrDefault(p => p.Name.ToLower() == name.ToLower());
            }
        }
        public List<TheModel> Models { get; set; }

        /// <summary>
        /// Each non-null filter narrows the models (arch, then model type), and a null filter
        /// leaves them unfiltered. For example, ChangeProperties(Arches.Lower, opacity: 0.5) sets
        /// Opacity on every lower-arch model and leaves Visible unchanged.
        /// </summary>
        public void ChangeProperties(Arches? arches = null, ModelTypes? modeltypes = null, double? opacity = null, bool? visible = null)
        {
            var file = Models.AsQueryable();
            if (arches != null)
                file = file.Where(p => p.Arch == arches);
            if (modeltypes != null)
            {
                file = file.Where(p => p.ModelType == modeltypes);
            }

            // The query is deferred, so each loop re-evaluates the filters against Models.
            if (opacity != null)
            {
                foreach (var item in file)
                {
                    item.Opacity = (double)opacity;
                }
            }
            if (visible != null)
            {
                foreach (var item in file)
                {
                    item.Visible = (bool)visible;
                }
            }
        }
    }
}

/*
 * A point on the gum line tied to a tooth, serialized to JSON with its indices, distance and edge
 * points. The tooth reference is left out of JSON and resolved on first use: by object ID, then by
 * tooth index, and then cached. A view model must be supplied through GetToothGalronexVisual3D
 * before that lookup can run.
 */
using DalreMex.GumScrew;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class GumPoint
    {
        [JsonIgnore]
        public ToothGalronexVisual3D _toothGalronexVisual3D;
        [JsonIgnore]
        public MainViewModel MainViewModel { get; set; }
        [JsonIgnore]
        private ToothGalronexVisual3D ToothGalronexVisual3D
        {
            get
            {
                if (_toothGalronexVisual3D == null)
                {
                    if (ToothObjectId != null)
                    {
                        // Object ID lookup comes first; the tooth index is only used when no ID is
                        // set or no tooth matches it.
                        _toothGalronexVisual3D = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>()
                                                            .FirstOrDefault(p => p.ObjectId == ToothObjectId);
                    }
                    if (_toothGalronexVisual3D == null)
                    {
                        // First throws when no tooth has this index, unlike the FirstOrDefault
                        // lookup above.
                        _toothGalronexVisual3D = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>()
                                                            .First(p => p.ToothIdIndex == ToothIndex);
                    }
                }

                return _toothGalronexVisual3D;
            }
            set
            {
                _toothGalronexVisual3D = value;
            }
        }
        public List<Point3D> EdgePoints { get; set; }
        public IDictionary<int, Point3D> ReChargedEdgePoints { get; set; }

        public ToothGalronexVisual3D GetToothGalronexVisual3D(MainViewModel mvm)
        {
            // Set only when none is stored, so a view model given earlier is kept.
            if (MainViewModel == null)
            {
                MainViewModel = mvm;
            }
            return ToothGalronexVisual3D;
        }
        [JsonIgnore]
        public Transform3D PostTreatmentTransform { get; set; }
        public int Index { get; set; }
        public double Distance { get; set; }
        [JsonIgnore]
        public double Percentage { get; set; }
        public int ToothIndex { get; set; }
        public string ToothObjectId { get; set; }
        public int EdgePointIndex { get; set; }
        public int MasterPointIndex { get; set; }
        public bool IsMaster()
        {
            // -1 means no edge point, so such a point is never master even when MasterPointIndex
            // is also -1.
            return EdgePointIndex != -1 && EdgePointIndex == MasterPointIndex;
        }
    }
}

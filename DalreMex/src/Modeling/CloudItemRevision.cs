/*
 * Data holder pairing an object ID and a unique ID with an untyped revision value and a 3D
 * location point.
 */
using DalreMex.Extensions;
using DalreMex.Modeling;
using HelixToolkit.Wpf;
using Mindscape.Raygun4Net;
using Newtonsoft.Json;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class CloudItemRevision
    {
        public string ObjectID { get; set; }
        public object Revision { get; set; }
        public string UniqueId { get; set; }
        public Point3D LocationPoint3D { get; set; }
    }
}

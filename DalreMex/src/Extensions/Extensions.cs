/*
 * Gathers extension helpers for a WPF 3D scene built on HelixToolkit and the g3 mesh types. Most
 * conversions come in pairs. Point3D and Vector3D convert to and from g3.Vector3d. A Transform3D
 * converts to a SmartProperty of invariant-culture matrix strings and back through ToTransform3D.
 * Distance dictionaries convert between "a, b" string keys and Tuple<int,int> keys. The
 * GetTransform3D family fits a source point set onto a destination in three steps: a translation,
 * a rotation that aligns one direction, and a 0.1-degree sweep around that direction. The hit-test
 * helpers cast WPF rays through VisualTreeHelper.HitTest, interpolate the hit point and normal
 * from barycentric weights, then filter or sort the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HelixToolkit.Wpf;
using DalreMex.Aligners;
using DalreMex.Modeling;
using Globalization = System.Globalization;

namespace DalreMex.Extensions
{
    /// <summary>
    /// The class has no fields, so a result depends only on the arguments and the objects they
    /// reach.
    /// </summary>
    internal static class Extensions
    {
        
        /// <summary>
        /// Walks from First through Next, counting steps. It returns the zero-based position of the
        /// first node whose Value equals item, or -1 when the list is empty or nothing matches.
        /// Matching uses item.Equals(node.Value), so among duplicates the earliest wins. A null
        /// item throws NullReferenceException when T is a reference type. Cost grows linearly with
        /// list length.
        /// </summary>
        public static int IndexOf<T>(this Aligners.AlignersLinkedList list, T item)
        {
            int index = 0;
            var node = list.First;
            while (node != null)
            {
                if (item.Equals(node.Value))
                {
                    // Found it
                    return index;
                }
                node = node.Next;
                ++index;
            }
            return -1;
        }
        
        /// <summary>
        /// Collects visual and all its descendants into list in depth-first pre-order, so a parent
        /// always comes before its children. Only ModelVisual3D nodes are descended into; any other
        /// Visual3D is added but its children are not visited. The list is appended to and never
        /// cleared, so old entries stay and repeated calls can add the same visual twice.
        /// </summary>
        public static void FindChilds(this System.Windows.Media.Media3D.Visual3D visual, List<System.Windows.Media.Media3D.Visual3D> list)
        {
            list.Add(visual);
            if (visual is System.Windows.Media.Media3D.ModelVisual3D)
            {
                foreach (var child in ((System.Windows.Media.Media3D.ModelVisual3D)visual).Children)
                {
                    FindChilds(child, list);
                }
            }
        }
        
        /// <summary>
        /// Builds the SyviNor API form of a revision. Scalar fields and the compressed item payload
        /// are copied as they are, while each item revision is reduced to its ObjectID and
        /// UniqueId. revision.CloudItemRevisions must not be null, because the foreach over it
        /// would throw. An empty list gives an empty CloudItemRevisions.
        /// </summary>
        public static SyviNor.Models.ApiTools.CloudRevision ToDataCloudRevision(this CloudRevision revision)
        {
            // mapping to the to be send
            SyviNor.Models.ApiTools.CloudRevision data = new SyviNor.Models.ApiTools.CloudRevision()
            {
                CaseType = revision.CaseType,
                SavedDate = revision.SavedDate,
                UpdatedDate = revision.UpdatedDate,
                SetupName = revision.SetupName,
                CloudItemRevisionsCompressed = revision.CloudItemRevisionsCompressed,
                Version = revision.Version,
                RevisionNumber = revision.RevisionNumber,
                UserName = revision.UserName,
                IsSetupPrep = revision.IsSetupPrep, 

                // empty and will be filled in the context
                CloudItemRevisions = new List<SyviNor.Models.ApiTools.CloudItemRevision>()
                
            };

            // Input order is kept, one output entry per input entry, duplicates included.
            foreach (var item in revision.CloudItemRevisions)
            {
                var itempost = new SyviNor.Models.ApiTools.CloudItemRevision()
                {
                    ObjectID = item.ObjectID,
                    UniqueId = item.UniqueId,
                };
                data.CloudItemRevisions.Add(itempost);
            }

            return data;
        }

        /// <summary>
        /// Stores the 16 fields of the transform's Value matrix as strings under the keys M11 to
        /// M34, M44 and OffsetX/Y/Z. These are exactly the keys ToTransform3D reads back. Invariant
        /// culture keeps the decimal separator a '.' on every locale, so 0.5 never becomes "0,5"
        /// and the invariant parse on the way back still works.
        /// </summary>
        public static DynamicProperty.SmartProperty ToSmartProperty(this System.Windows.Media.Media3D.Transform3D transform3D)
        {
            var transform = new DynamicProperty.SmartProperty();

            transform["M11"].Value = transform3D.Value.M11.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M12"].Value = transform3D.Value.M12.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M13"].Value = transform3D.Value.M13.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M14"].Value = transform3D.Value.M14.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M21"].Value = transform3D.Value.M21.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M22"].Value = transform3D.Value.M22.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M23"].Value = transform3D.Value.M23.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M24"].Value = transform3D.Value.M24.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M31"].Value = transform3D.Value.M31.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M32"].Value = transform3D.Value.M32.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M33"].Value = transform3D.Value.M33.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["M34"].Value = transform3D.Value.M34.ToString(Globalization.CultureInfo.InvariantCulture);
            // Matrix3D's fourth row is (OffsetX, OffsetY, OffsetZ, M44), so M44 and the three
            // offsets together complete that row.
            transform["M44"].Value = transform3D.Value.M44.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["OffsetX"].Value = transform3D.Value.OffsetX.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["OffsetY"].Value = transform3D.Value.OffsetY.ToString(Globalization.CultureInfo.InvariantCulture);
            transform["OffsetZ"].Value = transform3D.Value.OffsetZ.ToString(Globalization.CultureInfo.InvariantCulture);

            return transform;
        }


        /// <summary>
        /// Rounds each coordinate to 4 decimal places using Math.Round's default midpoint-to-even
        /// rule; for example (1.234567, -2.00004, 3) becomes (1.2346, -2, 3).
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D Round(this System.Windows.Media.Media3D.Point3D point)
        {
            var x = Math.Round(point.X, 4);
            var y = Math.Round(point.Y, 4);
            var z = Math.Round(point.Z, 4);

            return new System.Windows.Media.Media3D.Point3D(x, y, z); 
        }

        /// <summary>
        /// Copies X, Y and Z into a g3.Vector3d unchanged; ToPoint3D below is the inverse.
        /// </summary>
        public static g3.Vector3d ToVector3d(this System.Windows.Media.Media3D.Point3D n)
        {
            return new g3.Vector3d(n.X, n.Y, n.Z);
        }

        /// <summary>
        /// Copies the x, y and z fields back into a WPF Point3D, undoing ToVector3d without loss.
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D ToPoint3D(this g3.Vector3d n)
        {
            return new System.Windows.Media.Media3D.Point3D(n.x, n.y, n.z);
        }
        /// <summary>
        /// Writes mesh to the path in name through g3.StandardMeshWriter with binary output
        /// requested. Any result code other than g3.IOCode.Ok becomes an IOException carrying the
        /// writer's message, so callers get an exception rather than a status to check.
        /// </summary>
        public static void Save2File(this g3.DMesh3 mesh, string name)
        {
            var stdparams = new g3.WriteOptions()
            {
                bWriteBinary = true
            };

            var errorOut = g3.StandardMeshWriter.WriteMesh(name, mesh, stdparams);
            if (errorOut.code != g3.IOCode.Ok)
            {
                throw new System.IO.IOException(errorOut.message);
            }

        }
        /// <summary>
        /// Component copy into a WPF Vector3D; nothing is normalized, so the length is kept.
        /// </summary>
        public static System.Windows.Media.Media3D.Vector3D ToVector3D(this g3.Vector3d n)
        {
            return new System.Windows.Media.Media3D.Vector3D(n.x, n.y, n.z);
        }

        /// <summary>
        /// Reverse of ToVector3D for WPF vectors. The Point3D overload above shares the name, and
        /// the receiver type picks between them.
        /// </summary>
        public static g3.Vector3d ToVector3d(this System.Windows.Media.Media3D.Vector3D n)
        {
            return new g3.Vector3d(n.X, n.Y, n.Z);
        }


        /// <summary>
        /// Returns a distance order key for the Tuple with the Itemn 1, 2 as the distance order key
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static IDictionary<int, IDictionary<Tuple<int, int>, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D, System.Windows.Media.Media3D.Matrix3D>>> ToTeethDistances(this IDictionary<int, IDictionary<string, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D, System.Windows.Media.Media3D.Matrix3D>>> value)
        {
            // Outer keys are copied as they are. Each inner string key is split on commas and
            // parsed into a Tuple<int,int>, and the same value reference is stored under the new
            // key.
            Dictionary<int, IDictionary<Tuple<int, int>, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D, System.Windows.Media.Media3D.Matrix3D>>> dis = new Dictionary<int, IDictionary<Tuple<int, int>, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D, System.Windows.Media.Media3D.Matrix3D>>> ();

            foreach (var item in value)
            {
                if(!dis.ContainsKey(item.Key))
                {
                    dis.Add(item.Key, new Dictionary<Tuple<int, int>, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D, System.Windows.Media.Media3D.Matrix3D>>());
                }
                foreach (var item2 in value[item.Key])
                {
                    int a = 0, b = 0;
                    // Parsing matches what ToDTeethDistances writes, "a, b" with a space. For
                    // example, "3, 5" splits into "3" and " 5"; int.Parse accepts the leading
                    // space, giving (3, 5).
                    var parts = item2.Key.Split(new char[] { ',' });
                    // A key that does not split into exactly two parts, such as "7" or "1,2,3",
                    // falls back to (0, 0). Two such keys under one outer key collide, and Add
                    // throws ArgumentException. A part that is not an integer makes int.Parse
                    // throw FormatException.
                    if (parts.Length == 2)
                    {
                        a = int.Parse(parts[0]);
                        b = int.Parse(parts[1]);
                    }
                    var key = new Tuple<int, int>(a, b);
                    dis[item.Key].Add(key, item2.Value);
                }
            }
            return dis; 
        }

        /// <summary>
        /// Returns a distance order key
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static IDictionary<int, IDictionary<string, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D,System.Windows.Media.Media3D.Matrix3D>>> ToDTeethDistances(this IDictionary<int, IDictionary<Tuple<int, int>, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D, System.Windows.Media.Media3D.Matrix3D>>> value)
        {
            // Reverse of ToTeethDistances: each Tuple key (a, b) becomes the string "a, b", so (3,
            // 5) becomes "3, 5", and values pass through unchanged. Distinct integer pairs format
            // to distinct strings, so Add cannot collide within one inner dictionary.
            IDictionary<int, IDictionary<string, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D, System.Windows.Media.Media3D.Matrix3D>>> dis = new Dictionary<int, IDictionary<string, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D, System.Windows.Media.Media3D.Matrix3D>>>();
            foreach (var item in value)
            {
                if (!dis.ContainsKey(item.Key))
                {
                    dis.Add(item.Key, new Dictionary<string, Tuple<_distanceInformation, System.Windows.Media.Media3D.Matrix3D, System.Windows.Media.Media3D.Matrix3D>>());
                }
                foreach (var item2 in value[item.Key])
                {
                    var key = string.Format("{0}, {1}", item2.Key.Item1, item2.Key.Item2);
                    dis[item.Key].Add(key, item2.Value);
                }
            }
            return dis;
        }

        /// <summary>
        /// Returns a point marker order key
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static IDictionary<string, PointMarker> ToDPointMarkers(this List<PointMarkerToothInfo> points)
        {
            // Maps each entry to its tooth's ObjectId. MarkerBegin and MarkerEnd are the base and
            // directional points' OriginalCenter, each moved by that point's own FinalTransform3D.
            // Two entries for the same ObjectId make Add throw ArgumentException.
            IDictionary<string, PointMarker> dis = new Dictionary<string, PointMarker>();
            // MarkerType is a running counter in list order: the first entry gets 0, the second 1,
            // and so on.
            int counter = 0;
            foreach (var point in points)
            {
                dis.Add(point.BasePoint.MyTooth.ObjectId, new PointMarker {
                    MarkerBegin = point.BasePoint.FinalTransform3D.Transform(point.BasePoint.OriginalCenter),
                    MarkerEnd = point.DirectionalPoint.FinalTransform3D.Transform(point.DirectionalPoint.OriginalCenter),
                    MarkerType = counter++
                });
            }
            return dis;
        }

        /// <summary>
        /// Returns a point marker order key
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static IDictionary<string, System.Windows.Media.Media3D.Point3D> ToDPointMarkers(this List<ToothMeasurementMarkerVsiVisual> points)
        {
            // Maps each marker's tooth ObjectId to its OriginalCenter placed by its
            // FinalTransform3D. A repeated ObjectId makes Add throw ArgumentException, and an
            // empty list gives an empty dictionary.
            IDictionary<string, System.Windows.Media.Media3D.Point3D> dis = new Dictionary<string, System.Windows.Media.Media3D.Point3D>();

            foreach (var point in points)
            {
                dis.Add(point.MyTooth.ObjectId, point.FinalTransform3D.Transform(point.OriginalCenter));
            }
            return dis;
        }

        /// <summary>
        /// Returns true on exact equality; otherwise it returns true only when all 16 fields differ
        /// by strictly less than tolerance. With the default tolerance of 0 the strict comparison
        /// can never hold, so the check reduces to exact equality. With tolerance 1e-6, an OffsetX
        /// of 1.0000004 against 1.0 still matches.
        /// </summary>
        public static bool MatrixEquals(this System.Windows.Media.Media3D.Matrix3D matrix3D, System.Windows.Media.Media3D.Matrix3D compareToMatrix3D, double tolerance = 0)
        {
            if (matrix3D.Equals(compareToMatrix3D))
            {
                return true;
            }
            else
            {
                if(Math.Abs(matrix3D.M11 - compareToMatrix3D.M11) < tolerance &&
                    Math.Abs(matrix3D.M12 - compareToMatrix3D.M12) < tolerance &&
                    Math.Abs(matrix3D.M13 - compareToMatrix3D.M13) < tolerance &&
                    Math.Abs(matrix3D.M14 - compareToMatrix3D.M14) < tolerance &&
                    Math.Abs(matrix3D.M21 - compareToMatrix3D.M21) < tolerance &&
                    Math.Abs(matrix3D.M22 - compareToMatrix3D.M22) < tolerance &&
                    Math.Abs(matrix3D.M23 - compareToMatrix3D.M23) < tolerance &&
                    Math.Abs(matrix3D.M24 - compareToMatrix3D.M24) < tolerance &&
                    Math.Abs(matrix3D.M31 - compareToMatrix3D.M31) < tolerance &&
                    Math.Abs(matrix3D.M32 - compareToMatrix3D.M32) < tolerance &&
                    Math.Abs(matrix3D.M33 - compareToMatrix3D.M33) < tolerance &&
                    Math.Abs(matrix3D.M34 - compareToMatrix3D.M34) < tolerance &&
                    Math.Abs(matrix3D.M44 - compareToMatrix3D.M44) < tolerance &&
                    Math.Abs(matrix3D.OffsetX - compareToMatrix3D.OffsetX) < tolerance &&
                    Math.Abs(matrix3D.OffsetY - compareToMatrix3D.OffsetY) < tolerance &&
                    Math.Abs(matrix3D.OffsetZ - compareToMatrix3D.OffsetZ) < tolerance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the 16 strings that ToSmartProperty wrote, using the same invariant culture, and
        /// rebuilds a MatrixTransform3D. A value that is not a valid number makes double.Parse
        /// throw; nothing falls back to a default. The Matrix3D constructor takes values row by
        /// row, so the offsets go into the fourth row ahead of M44.
        /// </summary>
        public static System.Windows.Media.Media3D.Transform3D ToTransform3D(this DynamicProperty.SmartProperty sp)
        {

            // Reads the Matrixx from the Dictionary
            double m11 = double.Parse(sp["M11"].Value, Globalization.CultureInfo.InvariantCulture);
            double m12 = double.Parse(sp["M12"].Value, Globalization.CultureInfo.InvariantCulture);
            double m13 = double.Parse(sp["M13"].Value, Globalization.CultureInfo.InvariantCulture);
            double m14 = double.Parse(sp["M14"].Value, Globalization.CultureInfo.InvariantCulture);
            double m21 = double.Parse(sp["M21"].Value, Globalization.CultureInfo.InvariantCulture);
            double m22 = double.Parse(sp["M22"].Value, Globalization.CultureInfo.InvariantCulture);
            double m23 = double.Parse(sp["M23"].Value, Globalization.CultureInfo.InvariantCulture);
            double m24 = double.Parse(sp["M24"].Value, Globalization.CultureInfo.InvariantCulture);
            double m31 = double.Parse(sp["M31"].Value, Globalization.CultureInfo.InvariantCulture);
            double m32 = double.Parse(sp["M32"].Value, Globalization.CultureInfo.InvariantCulture);
            double m33 = double.Parse(sp["M33"].Value, Globalization.CultureInfo.InvariantCulture);
            double m34 = double.Parse(sp["M34"].Value, Globalization.CultureInfo.InvariantCulture);
            double m44 = double.Parse(sp["M44"].Value, Globalization.CultureInfo.InvariantCulture);
            double offsetx = double.Parse(sp["OffsetX"].Value, Globalization.CultureInfo.InvariantCulture);
            double offsety = double.Parse(sp["OffsetY"].Value, Globalization.CultureInfo.InvariantCulture);
            double offsetz = double.Parse(sp["OffsetZ"].Value, Globalization.CultureInfo.InvariantCulture);

            // Creates the transforms

            return new System.Windows.Media.Media3D.MatrixTransform3D( new System.Windows.Media.Media3D.Matrix3D(
                m11, m12, m13, m14,
                m21, m22, m23, m24,
                m31, m32, m33, m34,
                offsetx, offsety, offsetz, m44
                ));
        }

        /// <summary>
        /// Maps a signed distance to a shade value in bands. From 0 to 0.2 it falls linearly from
        /// 0.6 to 0.48 (0.1 gives 0.54). Negative distances down to -1 rise from 0.6 to 0.8 (-0.5
        /// gives 0.7). Anything above 0.2, including 100, gives 0, and anything below -1 gives 0.8.
        /// A NaN fails every comparison and also ends at 0.8.
        /// </summary>
        public static double GetOcclussionColor(this double distance)
        {
            if (distance >= 0 && distance <= 0.2)
            {
                return 0.6 - (distance * 0.6);
            }
            else if (distance < 0 && distance >= -1)
            {
                return (distance * 0.2 * -1) + 0.6;
            }
            else if (distance == 100)
            {
                return 0;
            }
            else if (distance >= 0)
            {
                return 0;
            }
            else
            {
                return 0.8;
            }

        }

        /// <summary>
        /// Uses only the magnitude and returns 1 minus it, so 0.25 gives 0.75 and -0.6 gives 0.4;
        /// anything beyond 1 gives 0. Exactly zero is first raised to 0.1, so zero gives about 0.9
        /// rather than 1. The *100, /1 and /100 steps cancel, leaving 1 - distance up to
        /// floating-point rounding.
        /// </summary>
        public static double GetToothTextureColor(this double distance)
        {
            distance = Math.Abs(distance);
            if(distance == 0)
            {
                distance = distance + 0.1;
            }
            if(distance > 1)
            {
                return 0;
            }
            return (100 - ((distance * 100) / 1))/100;
        }

        /// <summary>
        /// Takes the magnitude, halves it and clamps the result into 0.2 to 0.8. For example, 1.0
        /// gives 0.5; 0.2 gives 0.1, which is raised to 0.2; 1.8 gives 0.9, which is lowered to
        /// 0.8. Anything over 2 returns 0.8 directly.
        /// </summary>
        public static double GetBaseTextureColor(this double distance)
        {
            distance = Math.Abs(distance);
            if (distance > 2)
            {
                return 0.8;
            }

            var value = ((distance * 100) / 2) / 100;
            if(value >= 0.8)
            {
                value = 0.8;
            }if(value <=0.2)
            {
                value = 0.2;
            }

            return value;
        }

        /// <summary>
        /// Fits source onto destination by matching vertex indices, or returns null when either
        /// geometry is not a MeshGeometry3D. First it moves source vertex 0 onto destination vertex
        /// 0. Next it rotates about that point so the direction to the last vertex matches. Last it
        /// spins around that line so the middle vertex (index count/2 - 1) lands nearest its twin.
        /// Count comes from the destination, so the source needs at least that many positions, and
        /// both meshes need at least two.
        /// </summary>
        public static System.Windows.Media.Media3D.Transform3D GetTransform3D(this System.Windows.Media.Media3D.Visual3D source, System.Windows.Media.Media3D.Visual3D destination)
        {
            var sourceMesh = source.GetGeometryModel3D().Geometry as System.Windows.Media.Media3D.MeshGeometry3D;
            var destMesh = destination.GetGeometryModel3D().Geometry as System.Windows.Media.Media3D.MeshGeometry3D;
            
            if(destMesh == null || sourceMesh == null)
            {
                return null;
            }

            int lastpoint = destMesh.Positions.Count;
            // Find the first transform (all)
            System.Windows.Media.Media3D.Transform3D trans = new System.Windows.Media.Media3D.TranslateTransform3D(destMesh.Positions[0] - sourceMesh.Positions[0]);
            
            // AngleBetween returns degrees, the unit AxisAngleRotation3D expects. Since vertex 0
            // already sits on destination vertex 0, subtracting it from the destination's last
            // vertex gives the destination's own first-to-last direction. The cross product of the
            // two directions is the rotation axis.
            var dif = System.Windows.Media.Media3D.Vector3D.AngleBetween(sourceMesh.Positions[lastpoint - 1].Transform(trans) - sourceMesh.Positions[0].Transform(trans), destMesh.Positions[lastpoint - 1] - sourceMesh.Positions[0].Transform(trans));            
            // The rotation is centred on the moved vertex 0, so that vertex stays fixed. It is
            // combined after the translation, so every later Positions[...].Transform(trans) sees
            // both steps.
            trans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(
                new System.Windows.Media.Media3D.AxisAngleRotation3D(System.Windows.Media.Media3D.Vector3D.CrossProduct(
                    sourceMesh.Positions[lastpoint - 1].Transform(trans) - sourceMesh.Positions[0].Transform(trans), 
                    destMesh.Positions[lastpoint - 1] - 
                    sourceMesh.Positions[0].Transform(trans)),dif), sourceMesh.Positions[0].Transform(trans)));

            // 10000 is the starting best distance. A candidate must come in strictly below it, so
            // if every tried distance is 10000 or more the spin stays 0.
            double lowest_difference = 10000;
            double lowest_rotation_angle = 0;

            // Tries about 3600 spins in 0.1-degree steps around the line through the moved vertex
            // 0 and the last vertex. A turn around that line leaves both points in place and moves
            // only the rest. Strict < keeps the first of equal minima, which is the smallest
            // angle. The step accumulates in floating point, so the tried angles drift slightly
            // from exact tenths.
            for (double i = 0; i < 360; i = i + 0.1)
            {
                // Each candidate starts from the same aligned trans, so the spins do not pile up
                // from one pass to the next.
                System.Windows.Media.Media3D.Transform3D newTrans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(sourceMesh.Positions[0].Transform(trans) - sourceMesh.Positions[lastpoint - 1].Transform(trans), i), sourceMesh.Positions[0].Transform(trans)));
                

                var difference = sourceMesh.Positions[(lastpoint / 2) - 1].Transform(newTrans).DistanceTo(destMesh.Positions[(lastpoint / 2) - 1]);
                if(difference < lowest_difference)
                {
                    lowest_difference = difference;
                    lowest_rotation_angle = i;
                }

            }

            // Applies the winning spin with the same axis and centre used in the sweep, so the
            // returned transform reproduces the best distance found.
            trans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(sourceMesh.Positions[0].Transform(trans) - sourceMesh.Positions[lastpoint - 1].Transform(trans), lowest_rotation_angle), sourceMesh.Positions[0].Transform(trans)));

            return trans;
        }
        /// <summary>
        /// Same three-step fit as GetTransform3D, but with a list of target points. destination[0]
        /// receives source vertex 0, destination[1] sets the direction for the last source vertex,
        /// and destination[2] is the target for the middle vertex (index count/2 - 1). The list
        /// needs at least three points. If the geometry is not a MeshGeometry3D, sourceMesh is null
        /// and reading Positions throws NullReferenceException.
        /// </summary>
        public static System.Windows.Media.Media3D.Transform3D GetTransform3D3(this System.Windows.Media.Media3D.Visual3D source, List<System.Windows.Media.Media3D.Point3D> destination)
        {
            var sourceMesh = source.GetGeometryModel3D().Geometry as System.Windows.Media.Media3D.MeshGeometry3D;
            int lastpoint = sourceMesh.Positions.Count;
            // Find the first transform (all)
            System.Windows.Media.Media3D.Transform3D trans = new System.Windows.Media.Media3D.TranslateTransform3D(destination[0] - sourceMesh.Positions[0]);

            var dif = System.Windows.Media.Media3D.Vector3D.AngleBetween(sourceMesh.Positions[lastpoint - 1].Transform(trans) - sourceMesh.Positions[0].Transform(trans), destination[1] - sourceMesh.Positions[0].Transform(trans));
            trans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(
                new System.Windows.Media.Media3D.AxisAngleRotation3D(System.Windows.Media.Media3D.Vector3D.CrossProduct(
                    sourceMesh.Positions[lastpoint - 1].Transform(trans) - sourceMesh.Positions[0].Transform(trans),
                    destination[1] -
                    sourceMesh.Positions[0].Transform(trans)), dif), sourceMesh.Positions[0].Transform(trans)));

            double lowest_difference = 10000;
            double lowest_rotation_angle = 0;

            for (double i = 0; i < 360; i = i + 0.1)
            {
                System.Windows.Media.Media3D.Transform3D newTrans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(sourceMesh.Positions[0].Transform(trans) - sourceMesh.Positions[lastpoint - 1].Transform(trans), i), sourceMesh.Positions[0].Transform(trans)));
                

                // Only the middle source vertex is scored against destination[2]; the other
                // vertices play no part in choosing the spin.
                var difference = sourceMesh.Positions[(lastpoint / 2) - 1].Transform(newTrans).DistanceTo(destination[2]);
                if (difference < lowest_difference)
                {
                    lowest_difference = difference;
                    lowest_rotation_angle = i;
                }

            }

            trans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(sourceMesh.Positions[0].Transform(trans) - sourceMesh.Positions[lastpoint - 1].Transform(trans), lowest_rotation_angle), sourceMesh.Positions[0].Transform(trans)));

            return trans;
        }

        /// <summary>
        /// Point-only form of the same fit, and a plain static method rather than an extension.
        /// source[0] moves onto destination[0], the source[0]→source[1] direction turns toward
        /// destination[1], and the spin brings source[2] nearest destination[2]. Points past the
        /// third are ignored. For example, source (0,0,0), (1,0,0), (0,1,0) onto (5,0,0), (5,1,0),
        /// (4,0,0): translate by (5,0,0), turn 90° about +Z, and source[2] lands on (4,0,0), so the
        /// best spin is 0.
        /// </summary>
        public static System.Windows.Media.Media3D.Transform3D GetTransform3D2(List<System.Windows.Media.Media3D.Point3D> source, List<System.Windows.Media.Media3D.Point3D> destination)
        {
            // Find the first transform (all)
            System.Windows.Media.Media3D.Transform3D trans = new System.Windows.Media.Media3D.TranslateTransform3D(destination[0] - source[0]);

            var dif = System.Windows.Media.Media3D.Vector3D.AngleBetween(source[1].Transform(trans) - source[0].Transform(trans), destination[1] - source[0].Transform(trans));
            trans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(
                new System.Windows.Media.Media3D.AxisAngleRotation3D(System.Windows.Media.Media3D.Vector3D.CrossProduct(
                    source[1].Transform(trans) - source[0].Transform(trans),
                    destination[1] -
                    source[0].Transform(trans)), dif), source[0].Transform(trans)));

            double lowest_difference = 10000;
            double lowest_rotation_angle = 0;

            for (double i = 0; i < 360; i = i + 0.1)
            {
                System.Windows.Media.Media3D.Transform3D newTrans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(source[0].Transform(trans) - source[1].Transform(trans), i), source[0].Transform(trans)));

                // Only source[2] is measured, and the first strict improvement wins, so ties go to
                // the smaller angle.
                var difference = source[2].Transform(newTrans).DistanceTo(destination[2]);
                if (difference < lowest_difference)
                {
                    lowest_difference = difference;
                    lowest_rotation_angle = i;
                }

            }

            trans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(source[0].Transform(trans) - source[1].Transform(trans), lowest_rotation_angle), source[0].Transform(trans)));

            return trans;
        }

        /// <summary>
        /// Runs the same three-point fit as GetTransform3D2, mapping p0, p1, p2 onto p01, p11, p21.
        /// It also records each stage in a TriTransformation: the translation, the first axis and
        /// angle, the second axis and spin angle, and the combined FinalTransformation.
        /// </summary>
        public static TriTransformation GetTransform3D4(System.Windows.Media.Media3D.Point3D p0, System.Windows.Media.Media3D.Point3D p1, System.Windows.Media.Media3D.Point3D p2, System.Windows.Media.Media3D.Point3D p01, System.Windows.Media.Media3D.Point3D p11, System.Windows.Media.Media3D.Point3D p21)
        {
            var transform = new TriTransformation();
            
            var source0 = p0;
            var source1 = p1;
            var source2 = p2;

            var dest0 = p01;
            var dest1 = p11;
            var dest2 = p21;

            // Find the translation
            transform.Translation = dest0 - source0; //transformation1

            // Apply the trandlastion to find the remaining vector.
            System.Windows.Media.Media3D.Transform3D trans = new System.Windows.Media.Media3D.TranslateTransform3D(transform.Translation);

            // Find the angle between the Vectors
            transform.AngleBetweenPoint1AndPoint2SourceDest = System.Windows.Media.Media3D.Vector3D.AngleBetween(source1.Transform(trans) - source0.Transform(trans), dest1 - source0.Transform(trans));

            // Find the axis of rotation

            // Find the CrossProduct between source and destination vectors, this will be the axis of rotation for the second point
            transform.FirstRotationAxis = System.Windows.Media.Media3D.Vector3D.CrossProduct(source1.Transform(trans) - source0.Transform(trans), dest1 - source0.Transform(trans));

            // calculate the second transformation
            trans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(
                new System.Windows.Media.Media3D.AxisAngleRotation3D(transform.FirstRotationAxis, transform.AngleBetweenPoint1AndPoint2SourceDest), source0.Transform(trans)));

            // Variables to calculate the transform
            double lowest_difference = 10000;
            double lowest_rotation_angle = 0;

            //Iterate to find the best rotation by getting the lowest difference on the angle to the destination, according to the axis defined by the first two points.
            for (double i = 0; i < 360; i = i + 0.1)
            {
                // Every candidate starts from the same aligned trans, so spins do not accumulate
                // across passes.
                System.Windows.Media.Media3D.Transform3D newTrans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(source0.Transform(trans) - source1.Transform(trans), i), source0.Transform(trans)));
                // Re-wrapping trans as a MatrixTransform3D keeps the same matrix value, so later
                // candidates and steps see the same transform as before.
                trans = new System.Windows.Media.Media3D.MatrixTransform3D(trans.Value);


                // The score is the distance from the moved p2 to p21.
                var difference = source2.Transform(newTrans).DistanceTo(dest2);
                if (difference < lowest_difference)
                {
                    lowest_difference = difference;
                    lowest_rotation_angle = i;
                }
            }

            // Angles above 90 are rewritten as the equivalent negative turn: 350 becomes -10 and
            // 120 becomes -240. A turn of -240 ends where +120 does, so the final pose is
            // unchanged; only the value stored in SecondAngle differs.
            if(lowest_rotation_angle > 90)
            {
                // The rotation is better towards the right. So we change the angle
                lowest_rotation_angle = (360 - lowest_rotation_angle) * -1;
            }
              

            // The axis runs from the moved p1 toward the moved p0, the same axis and direction the
            // sweep used, so SecondAngle about it reproduces the chosen spin.
            transform.SecondRotationAxis = source0.Transform(trans) - source1.Transform(trans);
            transform.SecondAngle = lowest_rotation_angle;

            // Apply the transformation of the two fixed points
            trans = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(trans, new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(transform.SecondRotationAxis, transform.SecondAngle), source0.Transform(trans)));
            

            // FinalTransformation combines the translation, the first rotation and the spin, in
            // that order.
            transform.FinalTransformation = trans;
            return transform;
        }

        /// <summary>
        /// Lets the point come first in call chains, as in p.Transform(t), and returns
        /// transform3D.Transform(point3D). A null transform3D throws NullReferenceException.
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D Transform(this System.Windows.Media.Media3D.Point3D point3D, System.Windows.Media.Media3D.Transform3D transform3D)
        {
            return transform3D.Transform(point3D);
        }

        /// <summary>
        /// Componentwise average of the two points; (0,0,0) and (2,4,6) give (1,2,3).
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D GetCenterPoint3D(this System.Windows.Media.Media3D.Point3D p1, System.Windows.Media.Media3D.Point3D p2)
        {
            return new System.Windows.Media.Media3D.Point3D((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, (p1.Z + p2.Z) / 2);
        }

        /// <summary>
        /// Uses the same formula as GetCenterPoint3D, so both names give the same midpoint.
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D GetMidPoint3D(this System.Windows.Media.Media3D.Point3D p1, System.Windows.Media.Media3D.Point3D p2)
        {
            return new System.Windows.Media.Media3D.Point3D((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, (p1.Z + p2.Z) / 2);
        }

        /// <summary>
        /// Centre of the box as its corner plus half of each size; X=1 with SizeX=4 gives 3.
        /// Rect3D.Empty has infinite corner and sizes of opposite sign, so its centre comes out as
        /// NaN.
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D GetCenter(this System.Windows.Media.Media3D.Rect3D bounds)
        {
            return new System.Windows.Media.Media3D.Point3D(
                bounds.X + bounds.SizeX / 2,
                bounds.Y + bounds.SizeY / 2,
                bounds.Z + bounds.SizeZ / 2);
        }

        public static System.Windows.Media.Media3D.Point3D Shorten(this System.Windows.Media.Media3D.Point3D longPoint3D)
        {
            return longPoint3D;
        }

        /// <summary>
        /// A plain 'as' cast: it returns null instead of throwing when visual is not a
        /// GalronexVisual3D or is null.
        /// </summary>
        public static GalronexVisual3D ToToothVisual3D(this System.Windows.Media.Media3D.Visual3D visual)
        {
            return visual as GalronexVisual3D;
        }

        /// <summary>
        /// 'as' cast to ModelVisual3D; any other Visual3D type or a null input gives null.
        /// </summary>
        public static System.Windows.Media.Media3D.ModelVisual3D ToModelVisual3D(this System.Windows.Media.Media3D.Visual3D visual)
        {
            return visual as System.Windows.Media.Media3D.ModelVisual3D;
        }

        /// <summary>
        /// 'as' cast; a Model3DGroup, a light or a null model gives null.
        /// </summary>
        public static System.Windows.Media.Media3D.GeometryModel3D ToGeometryModel3D(this System.Windows.Media.Media3D.Model3D model)
        {
            return model as System.Windows.Media.Media3D.GeometryModel3D;
        }

        /// <summary>
        /// Puts model into a new ModelVisual3D as its Content, with the identity transform.
        /// </summary>
        public static System.Windows.Media.Media3D.ModelVisual3D ToModelVisual3D(this System.Windows.Media.Media3D.GeometryModel3D model)
        {
            return new System.Windows.Media.Media3D.ModelVisual3D { Transform = System.Windows.Media.Media3D.Transform3D.Identity, Content = model };
        }

        /// <summary>
        /// Returns the GeometryModel3D shown by a ModelVisual3D, or null. If visual is not a
        /// ModelVisual3D or is null, ToModelVisual3D gives null and reading Content throws; the
        /// catch turns that into null. A Content that is not a GeometryModel3D gives null through
        /// the 'as' cast.
        /// </summary>
        public static System.Windows.Media.Media3D.GeometryModel3D GetGeometryModel3D(this System.Windows.Media.Media3D.Visual3D visual)
        {
            try
            {
                return visual.ToModelVisual3D().Content.ToGeometryModel3D();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the visual has no GeometryModel3D or when its Geometry is not a
        /// MeshGeometry3D. GetGeometryModel3D runs twice, once for the check and once for the
        /// result.
        /// </summary>
        public static System.Windows.Media.Media3D.MeshGeometry3D ToMeshGeometry3D(this System.Windows.Media.Media3D.Visual3D v)
        {
            if (v.GetGeometryModel3D() == null)
                return null;
            return v.GetGeometryModel3D().Geometry.ToMeshGeometry3D();
        }

        /// <summary>
        /// 'as' cast. A different Geometry3D type, or a null g, gives null, since an extension
        /// method can be called on a null receiver.
        /// </summary>
        public static System.Windows.Media.Media3D.MeshGeometry3D ToMeshGeometry3D(this System.Windows.Media.Media3D.Geometry3D g)
        {
            return g as System.Windows.Media.Media3D.MeshGeometry3D;
        }

        /// <summary>
        /// Builds a mesh from the builder's accumulated geometry through ToMesh and wraps it, with
        /// material, in a new GeometryModel3D inside a new ModelVisual3D.
        /// </summary>
        public static System.Windows.Media.Media3D.ModelVisual3D ToModelVisual3D(this HelixToolkit.Wpf.MeshBuilder meshBuilder, System.Windows.Media.Media3D.Material material)
        {
            return new System.Windows.Media.Media3D.ModelVisual3D { Content = new System.Windows.Media.Media3D.GeometryModel3D { Geometry = meshBuilder.ToMesh(), Material = material } };
        }

        /// <summary>
        /// Same as the overload above, then sets HelixToolkit's attached Name property on the new
        /// visual.
        /// </summary>
        public static System.Windows.Media.Media3D.ModelVisual3D ToModelVisual3D(this HelixToolkit.Wpf.MeshBuilder meshBuilder, System.Windows.Media.Media3D.Material material, string name)
        {
            var mod = new System.Windows.Media.Media3D.ModelVisual3D { Content = new System.Windows.Media.Media3D.GeometryModel3D { Geometry = meshBuilder.ToMesh(), Material = material } };
            HelixToolkit.Wpf.AttachedProperties.SetName(mod, name);
            return mod;
        }

        /// <summary>
        /// Builds "ParentName-Index" from the owning model's Name and the visual's Index; a parent
        /// named Upper with Index 3 gives "Upper-3". Any exception, such as a null ParentTheModel,
        /// shows a message box and returns an empty string instead of propagating, so callers can
        /// receive "".
        /// </summary>
        public static string GetModelName(this GalronexVisual3D visual)
        {
            try
            {
                return string.Format("{0}-{1}", visual.ParentTheModel.Name, visual.Index);
            }
            catch
            {
                System.Windows.MessageBox.Show("Excepcion in file:Extension.cs, Method: GetModelNAme.\ncouldn't get object name");
                return string.Empty;
            }
        }

        /// <summary>
        /// Same linear search as the AlignersLinkedList overload, for the standard
        /// LinkedList&lt;T&gt;. It returns the zero-based index of the first match by item.Equals,
        /// or -1 if there is none.
        /// </summary>
        public static int IndexOf<T>(this LinkedList<T> list, T item)
        {
            int index = 0;
            var node = list.First;
            while (node != null)
            {
                if (item.Equals(node.Value))
                {
                    // Found it
                    return index;
                }
                node = node.Next;
                ++index;
            }
            return -1;
        }

        /// <summary>
        /// Interpolates the hit position from the three triangle vertices and their barycentric
        /// weights. With vertices (0,0,0), (4,0,0), (0,4,0) and weights 0.5, 0.25, 0.25 the result
        /// is (1,1,0). The point is in the mesh's own coordinates; no visual transform is applied.
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D GetPoint3D(this BracketHit rayHit, System.Windows.Media.Media3D.MeshGeometry3D mesh)
        {
            var v1 = mesh.Positions[rayHit.VertexIndex1];
            var v2 = mesh.Positions[rayHit.VertexIndex2];
            var v3 = mesh.Positions[rayHit.VertexIndex3];
            var x = v1.X * rayHit.VertexWeight1 + v2.X * rayHit.VertexWeight2 + v3.X * rayHit.VertexWeight3;
            var y = v1.Y * rayHit.VertexWeight1 + v2.Y * rayHit.VertexWeight2 + v3.Y * rayHit.VertexWeight3;
            var z = v1.Z * rayHit.VertexWeight1 + v2.Z * rayHit.VertexWeight2 + v3.Z * rayHit.VertexWeight3;
            return new System.Windows.Media.Media3D.Point3D(x, y, z);
        }

        /// <summary>
        /// Same interpolation for a WPF ray-mesh hit, reading the mesh from the hit itself. Any
        /// other HitTestResult returns default(Point3D), which is (0,0,0).
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D GetPoint3D(this System.Windows.Media.HitTestResult hit)
        {
            if (hit is System.Windows.Media.Media3D.RayMeshGeometry3DHitTestResult r)
            {
                var mesh = r.MeshHit;
                var v1 = mesh.Positions[r.VertexIndex1];
                var v2 = mesh.Positions[r.VertexIndex2];
                var v3 = mesh.Positions[r.VertexIndex3];
                var x = v1.X * r.VertexWeight1 + v2.X * r.VertexWeight2 + v3.X * r.VertexWeight3;
                var y = v1.Y * r.VertexWeight1 + v2.Y * r.VertexWeight2 + v3.Y * r.VertexWeight3;
                var z = v1.Z * r.VertexWeight1 + v2.Z * r.VertexWeight2 + v3.Z * r.VertexWeight3;
                return new System.Windows.Media.Media3D.Point3D(x, y, z);
            }

            return default;
        }

        /// <summary>
        /// Lists of models that were hit on the line formed by two points
        /// </summary>
        /// <param name="sceneVisual3D"></param>
        /// <param name="hitVisual3D"></param>
        /// <param name="originPoint3D"></param>
        /// <param name="vectorpoint1"></param>
        /// <param name="vectorpoint2"></param>
        /// <returns></returns>
        public static HelixToolkit.Wpf.Viewport3DHelper.HitResult GetNearestHitPoint(
            this System.Windows.Media.Media3D.Visual3D sceneVisual3D,
            System.Windows.Media.Media3D.Visual3D hitVisual3D, 
            System.Windows.Media.Media3D.Point3D originPoint3D,
            System.Windows.Media.Media3D.Point3D vectorpoint1,
            System.Windows.Media.Media3D.Point3D vectorpoint2)
        {

            // Sorts the combined forward and backward hits on hitVisual3D by HitResult.Distance
            // and takes the smallest. With no hits, FirstOrDefault returns the default instead of
            // throwing.
            return GetHitPoints(sceneVisual3D, hitVisual3D, originPoint3D, vectorpoint1, vectorpoint2).OrderBy(p => p.Distance).FirstOrDefault();
        }

        /// <summary>
        /// Lists of models that were hit on the line formed by two points sorted by distance
        /// </summary>
        /// <param name="sceneVisual3D"></param>
        /// <param name="hitVisual3D"></param>
        /// <param name="originPoint3D"></param>
        /// <param name="vectorpoint1"></param>
        /// <param name="vectorpoint2"></param>
        /// <returns></returns>
        public static IEnumerable<HelixToolkit.Wpf.Viewport3DHelper.HitResult> GetHitPoints(System.Windows.Media.Media3D.Visual3D sceneVisual3D,
            System.Windows.Media.Media3D.Visual3D hitVisual3D,
            System.Windows.Media.Media3D.Point3D originPoint3D,
            System.Windows.Media.Media3D.Point3D vectorpoint1,
            System.Windows.Media.Media3D.Point3D vectorpoint2)
        {
            // The scene temporarily takes hitVisual3D's transform, so the Distance values from
            // FindRayHits are measured through that transform. The scene's own transform is saved
            // first and restored after both casts. This is an iterator, so the swap and both casts
            // run only when enumeration starts, not when the method is called.
            var _transform = sceneVisual3D.Transform;
            sceneVisual3D.Transform = hitVisual3D.Transform;
            // The ray is cast both ways along the line through vectorpoint1 and vectorpoint2,
            // starting at originPoint3D, so hits on either side of the origin are found.
            var firstway = sceneVisual3D.FindRayHits(originPoint3D, vectorpoint1 - vectorpoint2);
            var secondway = sceneVisual3D.FindRayHits(originPoint3D, vectorpoint2 - vectorpoint1);
            // Hits from the reverse cast are flagged Inverse = true, marking which side of the
            // origin they lie on.
            foreach (var item in secondway)
            {
                item.Inverse = true;
            }
            sceneVisual3D.Transform = _transform;

            // Keeps only hits whose Visual is hitVisual3D and drops any whose Position exactly
            // equals one already yielded. Forward hits come first in ray-distance order, then
            // reverse ones, so a point found both ways is reported once, as a forward hit.
            List<System.Windows.Media.Media3D.Point3D> listed = new List<System.Windows.Media.Media3D.Point3D>();
            foreach (var item in firstway.Concat(secondway).Where(item => object.Equals(item.Visual, hitVisual3D)))
            {
                if(listed.Contains(item.Position))
                {
                    continue;
                }
                listed.Add(item.Position);
                yield return item;
            }
        }

        /// <summary>
        /// Gets the List of hit points in ascending order.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="originPoint3D"></param>
        /// <param name="vector3D"></param>
        /// <returns></returns>
        public static System.Collections.Generic.IList<HelixToolkit.Wpf.Viewport3DHelper.HitResult> FindRayHits(this System.Windows.Media.Media3D.Visual3D model, System.Windows.Media.Media3D.Point3D originPoint3D, System.Windows.Media.Media3D.Vector3D vector3D)
        {
            // Collects every mesh hit along the ray; the callback always returns Continue, so hit
            // testing never stops at the first surface.
            var result = new List<HelixToolkit.Wpf.Viewport3DHelper.HitResult>();
            System.Windows.Media.HitTestResultCallback resultCallback = hit =>
            {
                if (hit is System.Windows.Media.Media3D.RayMeshGeometry3DHitTestResult rayHit)
                {
                    if (rayHit.MeshHit != null)
                    {
                        var normalHit = GetNormalHit(rayHit);

                        // Distance runs from originPoint3D to the hit point after model.Transform,
                        // while Position stays in the hit mesh's own coordinates. Normal falls
                        // back to +Z (0,0,1) when the mesh has no normals.
                        result.Add(new HelixToolkit.Wpf.Viewport3DHelper.HitResult
                        {
                            Distance = model.Transform.Transform(rayHit.GetPoint3D()).DistanceTo(originPoint3D),
                            RayHit = rayHit,
                            Normal = normalHit ?? new System.Windows.Media.Media3D.Vector3D(0, 0, 1),
                            Position = rayHit.GetPoint3D()
                        });
                    }
                }
                return System.Windows.Media.HitTestResultBehavior.Continue;
            };
            var rayHitTestParams = new System.Windows.Media.Media3D.RayHitTestParameters(originPoint3D, vector3D);

            System.Windows.Media.VisualTreeHelper.HitTest(model, null, resultCallback, rayHitTestParams);
            // The result is sorted by WPF's DistanceToRayOrigin, not by the Distance computed
            // above, and returned as a new list.
            return result.OrderBy(k => k.RayHit.DistanceToRayOrigin).ToList();
        }

        /// <summary>
        /// Gets the List of hit points without sorting
        /// </summary>
        /// <param name="model"></param>
        /// <param name="originPoint3D"></param>
        /// <param name="vector3D"></param>
        /// <param name="originVisual3D"></param>
        /// <returns></returns>
        public static IEnumerable<HelixToolkit.Wpf.Viewport3DHelper.HitResult> FindRayHitsFast<HitObjectType>(this System.Windows.Media.Media3D.Visual3D model, System.Windows.Media.Media3D.Point3D originPoint3D, System.Windows.Media.Media3D.Vector3D vector3D, System.Windows.Media.Media3D.Visual3D originVisual3D)
        {
            // Works like FindRayHits, but keeps only hits whose VisualHit is of type HitObjectType
            // and skips any on originVisual3D. The list is built eagerly and returned in hit-test
            // order, unsorted, with no normal computed.
            var result = new List<HelixToolkit.Wpf.Viewport3DHelper.HitResult>();
            System.Windows.Media.HitTestResultCallback resultCallback = hit =>
            {
                if (hit is System.Windows.Media.Media3D.RayMeshGeometry3DHitTestResult rayHit)
                {
                    if (rayHit.MeshHit != null)
                    {
                        if (rayHit.VisualHit.Equals(originVisual3D))
                        {
                            return System.Windows.Media.HitTestResultBehavior.Continue;
                        }
                        if (rayHit.VisualHit is HitObjectType)
                        {
                            // Position and Distance use only the hit visual's own Transform, not
                            // its ancestors'. Both points are rounded to 8 decimals before
                            // measuring, so coordinate differences below about 1e-8 do not show in
                            // Distance.
                            var testedP = rayHit.VisualHit.Transform.Transform(rayHit.GetPoint3D());
                            var originP = new System.Windows.Media.Media3D.Point3D(Math.Round(originPoint3D.X, 8), Math.Round(originPoint3D.Y, 8), Math.Round(originPoint3D.Z, 8));
                            var testerP = new System.Windows.Media.Media3D.Point3D(Math.Round(testedP.X, 8), Math.Round(testedP.Y, 8), Math.Round(testedP.Z, 8));
                            result.Add(new HelixToolkit.Wpf.Viewport3DHelper.HitResult
                            {
                                Distance = HelixToolkit.Wpf.Point3DExtensions.DistanceTo(originP, testerP),
                                RayHit = rayHit,
                                Position = rayHit.VisualHit.Transform.Transform(rayHit.GetPoint3D()),
                            });
                        }
                    }
                }
                return System.Windows.Media.HitTestResultBehavior.Continue;
            };
            var rayHitTestParams = new System.Windows.Media.Media3D.RayHitTestParameters(originPoint3D, vector3D);

            System.Windows.Media.VisualTreeHelper.HitTest(model, null, resultCallback, rayHitTestParams);
            

            return result;
        }

        /// <summary>
        /// Blends the three vertex normals by the hit's barycentric weights, or returns null when
        /// the mesh has no normals. The blend is not normalized: two perpendicular unit normals
        /// weighted 0.5 each give a vector of length about 0.707.
        /// </summary>
        private static System.Windows.Media.Media3D.Vector3D? GetNormalHit(System.Windows.Media.Media3D.RayMeshGeometry3DHitTestResult rayHit)
        {
            if (rayHit.MeshHit.Normals == null || rayHit.MeshHit.Normals.Count < 1)
            {
                return null;
            }
            return
                rayHit.MeshHit.Normals[rayHit.VertexIndex1] * rayHit.VertexWeight1 +
                rayHit.MeshHit.Normals[rayHit.VertexIndex2] * rayHit.VertexWeight2 +
                rayHit.MeshHit.Normals[rayHit.VertexIndex3] * rayHit.VertexWeight3;
        }

        /// <summary>
        /// Returns null for a null visual. Otherwise it finds the top-level viewport child that
        /// contains visual and builds a group: first the mapping from visual into that child, then
        /// the child's own Transform. A null TransformToAncestor result is left out of the group.
        /// When no child contains the visual, only visual.Transform is returned.
        /// </summary>
        public static System.Windows.Media.Media3D.GeneralTransform3D GetTransform(
          this System.Windows.Controls.Viewport3D viewport, System.Windows.Media.Media3D.Visual3D visual)
        {
            if (visual == null)
                return null;

            foreach (var viewportVisual3D in viewport.Children)
            {
                if (visual.IsDescendantOf(viewportVisual3D))
                {
                    System.Windows.Media.Media3D.GeneralTransform3DGroup group = new System.Windows.Media.Media3D.GeneralTransform3DGroup();
                    System.Windows.Media.Media3D.GeneralTransform3D childTransform =
                      visual.TransformToAncestor(viewportVisual3D);
                    if (childTransform != null)
                    {
                        group.Children.Add(childTransform);
                    }
                    group.Children.Add(viewportVisual3D.Transform);
                    return group;
                }
            }

            return visual.Transform;
        }

    }
}

/*
 * Caches, for each section number, how deeply a tooth penetrates its distal and mesial neighbours.
 * Each result is shared with the neighbour, so a pair is computed once while neither tooth moves.
 * GetCollision is the entry point: AddSection creates cache entries for the tooth and both
 * neighbours. Each side is then recomputed only if its recorded transforms no longer match the
 * teeth's current SimulatedPreTreatmenTransform3D. Depths come from DigitalRune contact queries on
 * triangulated meshes, and those meshes are themselves cached per section in TriangulatedData.
 * ToothMovementData separately holds movement values as text and numbers.
 */
namespace DalreMex.Modeling
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media.Media3D;

    using DigitalRune.Collections;
    using DigitalRune.Geometry;
    using DigitalRune.Geometry.Collisions;
    using DigitalRune.Geometry.Meshes;

    using Extensions;

    using HelixToolkit.Wpf;

    using Point = System.Windows.Point;

    public class ToothCollision
    {
        private readonly ToothGalronexVisual3D MyTooth;
        public ToothCollision(ToothGalronexVisual3D toothGalronexVisual3D)
        {
            MyTooth = toothGalronexVisual3D;
            this.CalculatedCollisions = new Dictionary<int, ToothCollisionData>();
            this.TriangulatedTooth = new Dictionary<int, TriangulatedData>();
        }

        /// <summary>
        /// Transform3D is written last because both staleness checks compare the tooth's current
        /// transform with the one stored at the previous call. Storing it first would make
        /// CalculateMesialCollission skip a needed recompute after the tooth moved. result is the
        /// same object the calculations update, so it already holds the new depths.
        /// </summary>
        public ToothCollisionData GetCollision(int section)
        {
            AddSection(section);
            var result = CalculatedCollisions[section];
            CalculateDistalCollission(section);
            CalculateMesialCollission(section);
            result.Transform3D = MyTooth.SimulatedPreTreatmenTransform3D(section).Value;
            return result;
        }

        /// <summary>
        /// The distal side counts as current when the tooth's transform equals the cached
        /// Transform3D and either there is no distal tooth or its transform equals the cached
        /// DistalTransform3D. Matrix3D == compares every element exactly, so any change at all
        /// counts as stale.
        /// </summary>
        private bool IsDistalUpdated(int section)
        {
            if (MyTooth.SimulatedPreTreatmenTransform3D(section).Value == CalculatedCollisions[section].Transform3D)
            {
                if (MyTooth.DistalTooth == null)
                {
                    return true;
                }
                
                if (MyTooth.DistalTooth.SimulatedPreTreatmenTransform3D(section).Value == CalculatedCollisions[section].DistalTransform3D)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This mirrors IsDistalUpdated, using the mesial neighbour and MesialTransform3D.
        /// </summary>
        private bool IsMesialUpdated(int section)
        {
            if (MyTooth.SimulatedPreTreatmenTransform3D(section).Value == CalculatedCollisions[section].Transform3D)
            {
                if (MyTooth.MesialTooth == null)
                {
                    return true;
                }

                if (MyTooth.MesialTooth.SimulatedPreTreatmenTransform3D(section).Value ==
                    CalculatedCollisions[section].MesialTransform3D)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The neighbours' entries must exist because the calculations read and write the
        /// neighbour's CalculatedCollisions[section], and a missing key would make the indexer
        /// throw KeyNotFoundException. Entries that already exist are left untouched.
        /// </summary>
        private void AddSection(int section)
        {
            if (!CalculatedCollisions.ContainsKey(section))
            {
                CalculatedCollisions.Add(section, new ToothCollisionData());
            }

            if (MyTooth.DistalTooth != null)
            {
                if (!MyTooth.DistalTooth.ToothCollision.CalculatedCollisions.ContainsKey(section))
                {
                    MyTooth.DistalTooth.ToothCollision.CalculatedCollisions.Add(section, new ToothCollisionData());
                }
            }

            if (MyTooth.MesialTooth != null)
            {
                if (!MyTooth.MesialTooth.ToothCollision.CalculatedCollisions.ContainsKey(section))
                {
                    MyTooth.MesialTooth.ToothCollision.CalculatedCollisions.Add(section, new ToothCollisionData());
                }
            }
        }

        /// <summary>
        /// There are three cases. If nothing changed, the cache is kept. If the distal neighbour's
        /// own mesial result is current, it is copied instead of recomputed. Otherwise the depth is
        /// computed once and written into both this tooth's distal slot and the neighbour's mesial
        /// slot. With no distal tooth, the depth is 0 and the recorded transform is identity.
        /// </summary>
        private void CalculateDistalCollission(int section)
        {
            if (IsDistalUpdated(section))
            {
                return;
            }

            if (MyTooth.DistalTooth != null && MyTooth.DistalTooth.ToothCollision.IsMesialUpdated(section))
            {
                CalculatedCollisions[section].DistalTransform3D = MyTooth.DistalTooth.SimulatedPreTreatmenTransform3D(section).Value;
                CalculatedCollisions[section].DistalCollision = MyTooth.DistalTooth.ToothCollision.CalculatedCollisions[section].MesialCollision;
                return;
            }

            if (MyTooth.DistalTooth != null)
            {
                CalculatedCollisions[section].DistalTransform3D = MyTooth.DistalTooth.SimulatedPreTreatmenTransform3D(section).Value;
                CalculatedCollisions[section].DistalCollision = CalculateCollission(section, MyTooth, MyTooth.DistalTooth);

                MyTooth.DistalTooth.ToothCollision.CalculatedCollisions[section].MesialTransform3D = MyTooth.DistalTooth.SimulatedPreTreatmenTransform3D(section).Value;
                MyTooth.DistalTooth.ToothCollision.CalculatedCollisions[section].MesialCollision = CalculatedCollisions[section].DistalCollision;
                return;
            }

            CalculatedCollisions[section].DistalTransform3D = Transform3D.Identity.Value;
            CalculatedCollisions[section].DistalCollision = 0;
        }

        /// <summary>
        /// Returns the largest PenetrationDepth among the contacts between the two triangulated
        /// teeth, or 0 when there are none. For example, depths 0.2, 0.5 and 0.3 give 0.5. Because
        /// result starts at 0, depths of 0 or below also give 0.
        /// </summary>
        public double CalculateCollission(int section, ToothGalronexVisual3D objectA, ToothGalronexVisual3D objectB)
        {
            var objectAGeometric = objectA.ToothCollision.Triangulate(section);
            var objectBGeometric = objectB.ToothCollision.Triangulate(section);

            var collisionObjectA = new CollisionObject(objectAGeometric);
            var collisionObjectB = new CollisionObject(objectBGeometric);

            var collisionDetection = new CollisionDetection();
            var collisionDomain = new CollisionDomain(collisionDetection);
            collisionDomain.CollisionObjects.Add(collisionObjectA);
            collisionDomain.CollisionObjects.Add(collisionObjectB);
            var contacts = collisionDetection.GetContacts(collisionObjectA, collisionObjectB);
            double result = 0;

            
            // Each call adds a new blue model to MyTooth's viewport, with a 0.1 sphere at every
            // contact's PositionAWorld, and then a second model marking one tooth vertex. These
            // visuals are added each time, never replaced.
            var builder = new MeshBuilder();

            if (contacts != null)
            {
                foreach (var contact in contacts)
                {
                    builder.AddEllipsoid(new Point3D(contact.PositionAWorld.X, contact.PositionAWorld.Y, contact.PositionAWorld.Z), 0.1, 0.1, 0.1, 20, 10);
                    if (contact.PenetrationDepth > result)
                    {
                        result = contact.PenetrationDepth;
                    }
                }
            }

            MyTooth.GalronexViewPort.Children.Add(builder.ToModelVisual3D(Materials.Blue));



            builder = new MeshBuilder();
            // The marked vertex is found by moving MyTooth's positions into the axis frame with
            // the inverse axis transform and taking the one with the largest Z there. That point
            // is then mapped back through the axis transform and the tooth's final transform.
            var axisTransform = MyTooth.GetAxisTransform3D();
            var points = Visual3DHelper.TransformGeometry(MyTooth.Geometry.Positions.ToList(),
                (Transform3D)axisTransform.Inverse).Geometry.ToMeshGeometry3D();

            var final = MyTooth.GetFinalTransform3D().Transform(axisTransform.Transform(points.Positions.OrderByDescending(p => p.Z).First()));
            builder.AddEllipsoid(final, 0.1, 0.1, 0.1, 20, 10);
            MyTooth.GalronexViewPort.Children.Add(builder.ToModelVisual3D(Materials.Blue));

            return result;
        }


        /// <summary>
        /// Uses the same three-case logic as CalculateDistalCollission, with the mesial neighbour
        /// and the roles of the distal and mesial slots swapped.
        /// </summary>
        private void CalculateMesialCollission(int section)
        {
            if (IsMesialUpdated(section))
            {
                return;
            }

            if (MyTooth.MesialTooth != null && MyTooth.MesialTooth.ToothCollision.IsDistalUpdated(section))
            {
                CalculatedCollisions[section].MesialTransform3D = MyTooth.MesialTooth.SimulatedPreTreatmenTransform3D(section).Value;
                CalculatedCollisions[section].MesialCollision = MyTooth.MesialTooth.ToothCollision.CalculatedCollisions[section].DistalCollision;
                return;
            }

            if (MyTooth.MesialTooth != null)
            {
                CalculatedCollisions[section].MesialTransform3D = MyTooth.MesialTooth.SimulatedPreTreatmenTransform3D(section).Value;
                CalculatedCollisions[section].MesialCollision = CalculateCollission(section, MyTooth, MyTooth.MesialTooth);

                MyTooth.MesialTooth.ToothCollision.CalculatedCollisions[section].DistalTransform3D = MyTooth.MesialTooth.SimulatedPreTreatmenTransform3D(section).Value;
                MyTooth.MesialTooth.ToothCollision.CalculatedCollisions[section].DistalCollision = CalculatedCollisions[section].MesialCollision;
                return;
            }

            CalculatedCollisions[section].MesialTransform3D = Transform3D.Identity.Value;
            CalculatedCollisions[section].MesialCollision = 0;
        }

        /// <summary>
        /// Builds the tooth's geometric object for the section's simulated transform once and
        /// reuses it until that transform's matrix changes. The stored matrix is compared exactly,
        /// and a rebuild replaces both fields in the existing entry.
        /// </summary>
        public GeometricObject Triangulate(int section)
        {
            if (!TriangulatedTooth.ContainsKey(section))
            {
                TriangulatedTooth.Add(section, new TriangulatedData()
                                              {
                                                  GeometricObject = MyTooth.Triangulate(MyTooth.SimulatedPreTreatmenTransform3D(section)), 
                                                  Transform3D = MyTooth.SimulatedPreTreatmenTransform3D(section).Value
                                              });
            }
            else if (TriangulatedTooth[section].Transform3D != MyTooth.SimulatedPreTreatmenTransform3D(section).Value)
            {
                TriangulatedTooth[section].GeometricObject = MyTooth.Triangulate(MyTooth.SimulatedPreTreatmenTransform3D(section));
                TriangulatedTooth[section].Transform3D = MyTooth.SimulatedPreTreatmenTransform3D(section).Value;
            }

            return TriangulatedTooth[section].GeometricObject;
        }

        public IDictionary<int, TriangulatedData> TriangulatedTooth { get; set; }
        /// <summary>
        /// Keyed by section. Each entry is written both by this tooth's calculations and by its
        /// neighbours' calculations.
        /// </summary>
        public Dictionary<int, ToothCollisionData> CalculatedCollisions { get; set; }
    }

    public class TriangulatedData
    {
        public GeometricObject GeometricObject { get; set; }
        public Matrix3D Transform3D { get; set; }
    }

    /// <summary>
    /// Transform3D is the tooth's matrix at the last GetCollision. DistalTransform3D and
    /// MesialTransform3D are the neighbours' matrices at the time their depths were computed or
    /// copied, or identity when there is no neighbour.
    /// </summary>
    public class ToothCollisionData
    {
        public Matrix3D Transform3D { get; set; }
        public double DistalCollision { get; set; }
        public Matrix3D DistalTransform3D { get; set; }
        public double MesialCollision { get; set; }
        public Matrix3D MesialTransform3D { get; set; }
    }

    /// <summary>
    /// Each movement appears as a string, a double and a NoAbs double. The NoAbs values have
    /// internal setters, so only code in this assembly can write them.
    /// </summary>
    public class ToothMovementData
    {
        public string Angulation { get; set; }
        public string Rotation { get; set; }
        public string Torque { get; set; }

        public string TranslationMesialDistal { get; set; }
        public string TranslationInOut { get; set; }
        public string IntrudeExtrude { get; set; }

        public ToothGalronexVisual3D ToothGalronexVisual { get; set; }

        public double AngulationValue { get; set; }
        public double RotationValue { get; set; }
        public double TorqueValue { get; set; }

        public double TranslationMesialDistalValue { get; set; }
        public double TranslationInOutValue { get; set; }
        public double IntrudeExtrudeValue { get; set; }

        public double AngulationValueNoAbs { get; internal set; }
        public double RotationValueNoAbs { get; internal set; }
        public double TorqueValueNoAbs { get; internal set; }

        public double TranslationMesialDistalValueNoAbs { get; internal set; }
        public double TranslationInOutValueNoAbs { get; internal set; }
        public double IntrudeExtrudeValueNoAbs { get; internal set; }
    }
}

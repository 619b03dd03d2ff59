/*
 * Lets the user pick points on a mesh shown as a translucent model in a 3D viewport, and send a
 * summary of them. A left click finds the mesh vertex nearest the cursor, records it with the ray
 * hit's vertex indices and weights in PointsList, and calls Paint. Escape drops the last point and
 * also repaints. Paint first has Clean remove the old markers, then rebuilds all of them from
 * PointsList, so the view is redrawn from the list each time. The button turns the mesh's position
 * statistics and the recorded points into a Bracket and starts posting it as JSON without waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using DalreMex.Modeling;
using GarroTor;
using HelixToolkit.Wpf;
using Point = System.Windows.Point;
using Colors = System.Windows.Media.Colors;
using Material = System.Windows.Media.Media3D.Material;
using MessageBox = System.Windows.MessageBox;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for Editor.xaml
    /// </summary>
    public partial class Editor
    {
        /// <summary>
        /// Picked points in click order; the list position becomes each marker's Index when saving
        /// and picks each marker's material in Paint.
        /// </summary>
        public List<PointData> PointsList = new List<PointData>();
        /// <summary>
        /// Materials are picked by marker order, so the n-th point always gets the n-th entry; from
        /// the fifteenth point on they start again from the first.
        /// </summary>
        private readonly Material[] _materials = new Material[]
        {
            Materials.Blue, Materials.Red, Materials.Blue, Materials.Red,
            Materials.Blue, Materials.Red, Materials.Blue, Materials.Red,
            Materials.Red, Materials.Gold, Materials.Gold, Materials.Green,
            Materials.Green, Materials.Green,
        };

        /// <summary>
        /// Wraps the mesh in a model whose front is azure at 0.3 opacity and whose back is white at
        /// 0.3 opacity.
        /// </summary>
        public Editor(MeshGeometry3D meshGeometry3D)
        {
            MeshGeometry3D = meshGeometry3D;

            var material = new MaterialGroup();
            var diffuseMaterial = new DiffuseMaterial(new SolidColorBrush(Colors.Azure));
            MaterialHelper.ChangeOpacity(diffuseMaterial, 0.3);
            material.Children.Add(diffuseMaterial);

            var model = new GeometryModel3D
            {
                Geometry = meshGeometry3D,
                Material = material,
                BackMaterial = MaterialHelper.CreateMaterial(Colors.White, 0.3)
            };
            
            Mv = new ModelVisual3D { Content = model };
            // Viewport3D exists only after InitializeComponent, so the handlers and the model are
            // attached after it.
            InitializeComponent();
            Viewport3D.MouseDown += Viewport3D_MouseDown;
            Viewport3D.KeyDown += Viewport3D_KeyDown;
            Viewport3D.Children.Add(Mv);
        }

        /// <summary>
        /// Escape undoes the last pick; on an empty list it only repaints.
        /// </summary>
        private void Viewport3D_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (PointsList.Count > 0)
                {
                    PointsList.RemoveAt(PointsList.Count - 1);
                }
                Paint();
            }
        }

        public ModelVisual3D Mv { get; set; }

        public MeshGeometry3D MeshGeometry3D { get; set; }

        /// <summary>
        /// For each point it draws a 0.1-radius sphere at the clicked point and a black sphere at
        /// the point the stored hit gives on the mesh. The coloured sphere's material comes from
        /// the list position, so the sixteenth point uses _materials[16 % 14], which is
        /// _materials[2].
        /// </summary>
        public void Paint()
        {
            Clean();
            var n = 0;
            foreach (var i in PointsList)
            {
                var sphere = new SphereVisual3D
                {
                    Center = i.Point3D,
                    Material = _materials[n % _materials.Length],
                    Radius = 0.1,
                };
                // The name lets Clean find and remove this sphere on the next repaint.
                AttachedProperties.SetName(sphere, "point");
                Viewport3D.Children.Add(sphere);
                n++;
                var mb = new MeshBuilder();
                mb.AddSphere(i.Hit.GetPoint3D(MeshGeometry3D), 0.1, 20, 10);
                Viewport3D.Children.Add(mb.ToModelVisual3D(Materials.Black, "point"));
                // Moving the translucent mesh to the end of the children makes WPF draw it after
                // the spheres. WPF blends transparent content only with what was drawn before it,
                // so this keeps the markers visible through the mesh.
                Viewport3D.Children.Remove(Mv);
                Viewport3D.Children.Add(Mv);
            }
            var facemb = new MeshBuilder();
            if (PointsList.Count >= 4)
            {
                facemb.AddSphere(Point3D.Subtract(PointsList[0].IndexPoint3D, (PointsList[0].IndexPoint3D - PointsList[3].IndexPoint3D)/2.0), 0.6, 20, 10);
            }
        }


        /// <summary>
        /// Removes each child named "point" that is a ModelVisual3D. The matches are copied to a
        /// list first, because removing from Viewport3D.Children while enumerating it would break
        /// the enumeration.
        /// </summary>
        private void Clean()
        {
            var mvList = new List<ModelVisual3D>();
            foreach (var i in Viewport3D.Children.Cast<Visual3D>().Where(p => AttachedProperties.GetName(p) as string == "point").OfType<ModelVisual3D>())
            {
                mvList.Add(i);
            }
            foreach (var mv in mvList)
            {
                Viewport3D.Children.Remove(mv);
            }
            
        }

        private void Viewport3D_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Builds a Bracket from the mesh and the picked points and starts posting it.
        /// </summary>
        private async Task SaveCapturePoints()
        {
            try
            {
                var collection = MeshGeometry3D.Positions;
                // Sums the lengths between consecutive positions, each rounded to 4 decimals. With
                // the bound Count - 2, four positions add only p0-p1 and p1-p2, and fewer than
                // three positions give 0.
                var dist = 0.0;
                for (var index = 0; index < collection.Count - 2; index++)
                {
                    var beginVertexPos = collection[index];
                    var endVertexPos = collection[index + 1];
                    var distance = Math.Round(endVertexPos.DistanceTo(beginVertexPos), 4);
                    dist += distance;
                }
                // The cast truncates, so 12.97 becomes 12.
                int totalDistance = (int)dist;
                // Distinct compares Point3D by exact coordinates, so repeated vertices count once
                // in DistinctPositions.
                var newBracket = new GarroLix.Revision.Bracket
                {
                    TotalPositions = MeshGeometry3D.Positions.Count,
                    DistinctPositions = MeshGeometry3D.Positions.Distinct().Count(),
                    TotalDistance = totalDistance,
                    MarkerPoints = new List<GarroLix.Revision.MarkerPoint>()
                };
                // Index is the click order; GeometryPosition is the nearest vertex index found at
                // the click.
                for (int i = 0; i < PointsList.Count; i++)
                {
                    newBracket.MarkerPoints.Add(new GarroLix.Revision.MarkerPoint
                    {
                        Index = i,
                        GeometryPosition = PointsList[i].Index,
                        BracketHit = PointsList[i].Hit
                    });
                }

                // The client is left open: the post runs on after this method returns.
                var apiClient = new GalronexApiHttpClient(Properties.Settings.Default.GalronexApiBaseAddress);
                {
                    try
                    {
                        apiClient.PostJsonAsync("/api/BigData/BigData", newBracket);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure, including a rethrown error in starting the post, ends here and is only written to
                // the console.
                Console.WriteLine(exception);
            }
        }

        /// <summary>
        /// The task is not awaited; SaveCapturePoints catches its own exceptions.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SaveCapturePoints();
        }

        private void Viewport3D_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// FindNearestIndex hit-tests the click and returns the nearest vertex index, the hit point
        /// and the ray hit, or no index on a miss. On a miss nothing is added, but the view still
        /// repaints.
        /// </summary>
        private void Viewport3D_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point3D nearestPoint;
            RayMeshGeometry3DHitTestResult hitResult;
            var nearestIndex = Viewport3DHelper.FindNearestIndex<ModelVisual3D>(Viewport3D.Viewport, e.GetPosition(Viewport3D), out nearestPoint, out hitResult);
            if (nearestIndex.HasValue)
            {
                // The hit's three vertex indices and weights are kept so Paint can place the point
                // on the mesh again.
                PointsList.Add(new PointData(nearestIndex.Value, nearestPoint, MeshGeometry3D, new GarroLix.Revision.BracketHit
                {
                    VertexIndex1 = hitResult.VertexIndex1,
                    VertexIndex2 = hitResult.VertexIndex2,
                    VertexIndex3 = hitResult.VertexIndex3,
                    VertexWeight1 = hitResult.VertexWeight1,
                    VertexWeight2 = hitResult.VertexWeight2,
                    VertexWeight3 = hitResult.VertexWeight3
                }));
            }
            Paint();
        }
    }

    /// <summary>
    /// A marker segment from MarkerBegin to MarkerEnd with an integer kind.
    /// </summary>
    public class PointMarker
    {
        public Point3D MarkerBegin { get; set; }
        public Point3D MarkerEnd { get; set; }
        public int MarkerType { get; set; }

        // MarkerType values: the markers are kept in the order bottom, left, right (Extensions.ToDPointMarkers).
        public static class Type
        {
            public const int Bottom = 0;
            public const int Left = 1;
            public const int Right = 2;
        }
    }

    /// <summary>
    /// One picked point: the nearest vertex Index into Geometry3D, the clicked Point3D, the ray
    /// hit, and optional object ids, mesh index, visual, vector and section. Members marked
    /// JsonIgnore, including the mesh and the visual, are left out of JSON.
    /// </summary>
    public class PointData
    {
        public int Index { get; set; }
        [Newtonsoft.Json.JsonIgnoreAttribute()]
        public Point3D IndexPoint3D => Geometry3D.Positions[Index];
        public Point3D Point3D { get; set; }
        
        public string PointObjectId { get; set; }
        public int PointMeshIndex { get; set; }
        [Newtonsoft.Json.JsonIgnoreAttribute()]
        public MeshGeometry3D Geometry3D { get; set; }
        public GarroLix.Revision.BracketHit Hit { get; set; }

        [Newtonsoft.Json.JsonIgnoreAttribute()] 
        public GalronexVisual3D GalronexVisual3D { get; set; }
        public string GalronexVisual3DObjectId { get; set; }
        public Vector3D? Vector { get; set; }
        public int Section { get; set; }
        

        /// <summary>
        /// Leaves Index at 0 and leaves Geometry3D and Hit null, so IndexPoint3D can't be read. The
        /// visual's ObjectId is copied only when a visual is given.
        /// </summary>
        public PointData(int meshindex, Point3D point3D, string objId,GalronexVisual3D galronexVisual3D=null, int section=0)
        {
            PointMeshIndex = meshindex;
            Point3D = point3D;
            PointObjectId = objId;
            GalronexVisual3D = galronexVisual3D;
            Section = section;
            if(GalronexVisual3D!=null)
                GalronexVisual3DObjectId = galronexVisual3D.ObjectId;
        }


        public PointData(int index, Point3D point3D, MeshGeometry3D geometry3D, GarroLix.Revision.BracketHit hit,string objId=null, int idxmesh=-1, GalronexVisual3D galronexVisual3D=null, Vector3D? vector=null)
        {
            Index = index;
            Point3D = point3D;
            Geometry3D = geometry3D;
            PointObjectId = objId;
            PointMeshIndex = idxmesh;
            Hit = hit;
            GalronexVisual3D = galronexVisual3D;
            if(GalronexVisual3D!=null)
                GalronexVisual3DObjectId = galronexVisual3D.ObjectId;
            Vector = vector;
        }

        /// <summary>
        /// Stores objId as both PointObjectId and GalronexVisual3DObjectId; Hit stays null.
        /// </summary>
        public PointData(int index, Point3D point3D, MeshGeometry3D geometry3D,string objId = null, int idxmesh=-1, Vector3D? vector=null)
        {
            Index = index;
            Point3D = point3D;
            Geometry3D = geometry3D;
            PointObjectId = objId;
            PointMeshIndex = idxmesh;
            GalronexVisual3DObjectId = objId;
            Vector = vector;
        }

        /// <summary>
        /// Newtonsoft builds deserialized instances with this constructor. Geometry3D is left null,
        /// so IndexPoint3D fails until a mesh is assigned.
        /// </summary>
        [Newtonsoft.Json.JsonConstructorAttribute()]
        public PointData(int index, Point3D point3D, GarroLix.Revision.BracketHit hit, string objName, int idxmesh, Vector3D? vector = null)
        {
            Index = index;
            Point3D = point3D;
            Geometry3D = null;
            PointObjectId = objName;
            PointMeshIndex = idxmesh;
            Hit = hit;
            GalronexVisual3D = null;
            Vector = vector;
        }
    }



}

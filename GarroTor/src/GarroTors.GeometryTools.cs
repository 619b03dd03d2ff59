/*
 * Places a slot mesh relative to a jaw model by turning it and shifting it along one axis. It also
 * measures distances between tooth meshes, baking any transform into their vertices first, and
 * parses patient names into the data used by the file-name pattern parser. Private helpers convert
 * meshes to implicit surfaces and back with signed-distance grids and marching cubes. Small value
 * types model points, directed edges and triangles, and GeodesicTools adds law-of-cosines math,
 * segment splitting and wrappers around an A* path finder. The mesh-based methods change the
 * DMesh3 instances passed to them instead of returning copies.
 */
using g3;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace GarroTor {
  public static partial class GarroTors {
    /// <summary>
    /// Moves and turns slot in place according to the jaw's orientation flags. mesh.axis picks the
    /// working axis: 1 uses Y and Height, 2 uses Z and Depth, and any other value uses X and Width.
    /// The sign of the matching position flag decides whether the slot is turned 180° about X
    /// before it is shifted. position is a g3 struct passed by value, so its dx adjustments never
    /// reach the caller; only slot changes.
    /// </summary>
    public static void MoveSTLSlot2IntersectionPosition(GarroLix.Common.JawModel mesh, DMesh3 slot, Vector3d position) {
      // Offset added to position along the working axis: +0.25 when the sign flag is positive,
      // −0.25 otherwise. It is applied before translationFinish is built, so it is part of the
      // final shift.
      double dx = 0.25;
      // Bounds are taken once, before any transform, and both the rotation center and the
      // Height/Depth/Width terms come from this box. A 180° turn about an axis through the box
      // center leaves the axis-aligned box unchanged, so these sizes are still valid after the
      // turn.
      AxisAlignedBox3d normalBoxOverRef = BoundsUtil.Bounds(slot);
      double cosB;
      Vector3d translationFinish = Vector3d.Zero;

      Quaterniond quaternion = Quaterniond.Zero;

      // _GetMeshPosition is only tried while the flag is false, and its result is stored so later
      // calls skip it. If it still fails, the slot is left untouched.
      if (!mesh.position_founded) {
        mesh.position_founded = mesh._GetMeshPosition();
      }

      if (mesh.position_founded) {
        switch (mesh.axis) {
          case 1:
            if (mesh.x_pos == 0) {
              if (mesh.y_pos > 0) {
                position = new Vector3d(position.x, position.y + dx, position.z);
                cosB = Math.PI;
                // cosB holds an angle in radians, which 180·cosB/π converts to degrees for the
                // Quaterniond axis-angle constructor: π gives 180°, and 0 gives 0°, an identity
                // rotation.
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                // Worked example: position.y = 10 and Height 2 give an adjusted y of 10.25 and a
                // shift of 10.25 − 2 = 8.25 along Y.
                translationFinish = new Vector3d(position.x, position.y - normalBoxOverRef.Height, position.z);
              }
              else {
                // On the non-positive side the slot keeps its orientation and is shifted by the
                // adjusted position with no Height term, so y = 10 gives 9.75.
                position = new Vector3d(position.x, position.y - dx, position.z);
                translationFinish = new Vector3d(position.x, position.y, position.z);
                cosB = 0;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
              }
            }
            else {
              if (mesh.y_pos > 0) {
                position = new Vector3d(position.x, position.y + dx, position.z);
                cosB = Math.PI;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                translationFinish = new Vector3d(position.x, position.y - normalBoxOverRef.Height, position.z);
              }
              else {
                position = new Vector3d(position.x, position.y - dx, position.z);
                translationFinish = new Vector3d(position.x, position.y, position.z);
                cosB = 0;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
              }
            }

            // The rotation must come first because it pivots about the original box center, which
            // the translation would move. Translate adds translationFinish to every vertex, so the
            // result is relative to the slot's current coordinates.
            MeshTransforms.Rotate(slot, normalBoxOverRef.Center, quaternion);
            MeshTransforms.Translate(slot, translationFinish);

            // An extra 180° turn about Y happens only when both z_pos and y_pos are positive.
            // Bounds are recomputed so the turn pivots about the slot's new center, which keeps
            // the slot in place with its X and Z directions reversed.
            if (mesh.z_pos > 0 && mesh.y_pos > 0) {
              normalBoxOverRef = BoundsUtil.Bounds(slot);
              cosB = Math.PI;
              quaternion = new Quaterniond(new Vector3d(0, 1, 0), 180d * cosB / Math.PI);
              MeshTransforms.Rotate(slot, normalBoxOverRef.Center, quaternion);
            }
            break;
          case 2:
            if (mesh.x_pos == 0) {
              if (mesh.z_pos > 0) {
                position = new Vector3d(position.x, position.y, position.z + dx);
                cosB = Math.PI;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                // Example: z = 5 and Depth 3 give an adjusted z of 5.25 and a shift of 5.25 − 3 =
                // 2.25 along Z.
                translationFinish = new Vector3d(position.x, position.y, position.z - normalBoxOverRef.Depth);
              }
              else {
                position = new Vector3d(position.x, position.y, position.z - dx);
                cosB = 0;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                // Negative-side example: z = 5 and Depth 3 give 4.75 + 3 = 7.75, with no rotation.
                translationFinish = new Vector3d(position.x, position.y, position.z + normalBoxOverRef.Depth);
              }
            }
            else {
              if (mesh.z_pos > 0) {
                position = new Vector3d(position.x, position.y, position.z + dx);
                cosB = Math.PI;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                translationFinish = new Vector3d(position.x, position.y, position.z - normalBoxOverRef.Depth);
              }
              else {
                position = new Vector3d(position.x, position.y, position.z - dx);
                cosB = 0;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                translationFinish = new Vector3d(position.x, position.y, position.z + normalBoxOverRef.Depth);
              }
            }

            MeshTransforms.Rotate(slot, normalBoxOverRef.Center, quaternion);
            MeshTransforms.Translate(slot, translationFinish);

            // Unlike the Y-axis case, only z_pos is tested here before the extra turn about Y.
            if (mesh.z_pos > 0) {
              normalBoxOverRef = BoundsUtil.Bounds(slot);
              cosB = Math.PI;
              quaternion = new Quaterniond(new Vector3d(0, 1, 0), 180d * cosB / Math.PI);
              MeshTransforms.Rotate(slot, normalBoxOverRef.Center, quaternion);
            }
            break;
          default:
            if (mesh.y_pos == 0) {
              if (mesh.x_pos > 0) {
                position = new Vector3d(position.x + dx, position.y, position.z);
                cosB = Math.PI;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                // Same pattern along X using Width: x = 4 and Width 1 give 4.25 − 1 = 3.25 after
                // the turn, and the other side gives 3.75 + 1 = 4.75 without it.
                translationFinish = new Vector3d(position.x - normalBoxOverRef.Width, position.y, position.z);
              }
              else {
                position = new Vector3d(position.x - dx, position.y, position.z);
                cosB = 0;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                translationFinish = new Vector3d(position.x + normalBoxOverRef.Width, position.y, position.z);
              }
            }
            else {
              if (mesh.x_pos > 0) {
                position = new Vector3d(position.x + dx, position.y, position.z);
                cosB = Math.PI;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                translationFinish = new Vector3d(position.x - normalBoxOverRef.Width, position.y, position.z);
              }
              else {
                position = new Vector3d(position.x - dx, position.y, position.z);
                cosB = 0;
                quaternion = new Quaterniond(new Vector3d(1, 0, 0), 180d * cosB / Math.PI);
                translationFinish = new Vector3d(position.x + normalBoxOverRef.Width, position.y, position.z);
              }
            }

            MeshTransforms.Rotate(slot, normalBoxOverRef.Center, quaternion);
            MeshTransforms.Translate(slot, translationFinish);

            if (mesh.z_pos > 0) {
              normalBoxOverRef = BoundsUtil.Bounds(slot);
              cosB = Math.PI;
              quaternion = new Quaterniond(new Vector3d(0, 1, 0), 180d * cosB / Math.PI);
              MeshTransforms.Rotate(slot, normalBoxOverRef.Center, quaternion);
            }
            break;
        }
      }
    }

    /// <summary>
    /// Bakes each tooth's matrix into its vertices, then asks GetSignedDistance for the distance
    /// and a pair of points. It returns (distance, point 1, point 2) and writes the elapsed time to
    /// the console.
    /// </summary>
    public static Tuple<double, Vector3d, Vector3d> GetTeethDistance(DMesh3 tooth1, MatrixTransform3D tooth1TD3, DMesh3 tooth2, MatrixTransform3D tooth2TD3, bool exact = true, bool save = false) {
      Stopwatch st = new Stopwatch();
      st.Start();
      // Identity matrices skip the vertex pass. Otherwise each vertex is overwritten with its
      // transformed position, so the caller's meshes keep the new coordinates, and passing the
      // same mesh and matrix again would transform it twice.
      if (!tooth1TD3.Matrix.IsIdentity) {
        foreach (var vIdx in tooth1.VertexIndices()) {
          var t_Point = tooth1.GetVertex(vIdx);
          t_Point = TransformVertex(t_Point, tooth1TD3.Matrix);
          tooth1.SetVertex(vIdx, t_Point);
        }
      }

      if (!tooth2TD3.Matrix.IsIdentity) {
        foreach (var vIdx in tooth2.VertexIndices()) {
          var t_Point = tooth2.GetVertex(vIdx);
          t_Point = TransformVertex(t_Point, tooth2TD3.Matrix);
          tooth2.SetVertex(vIdx, t_Point);
        }
      }

      // GetSignedDistance fills pos through ref. Its Item1 and Item2 become the second and third
      // tuple items, next to the returned distance.
      Tuple<Vector3d, Vector3d> pos = new Tuple<Vector3d, Vector3d>(Vector3d.Zero, Vector3d.Zero);
      double distance = MeshUtil.GetSignedDistance(tooth1, tooth2, ref pos, exact, save);

      double t_Distance = distance;
      Vector3d pt1 = pos.Item1;
      Vector3d pt2 = pos.Item2;
      Tuple<double, Vector3d, Vector3d> mytp = new Tuple<double, Vector3d, Vector3d>(t_Distance, pt1, pt2);

      st.Stop();

      // The time covers both the vertex passes and the distance query, and is printed in
      // milliseconds.
      Console.WriteLine($"Distance with transformation {mytp.Item1} in {st.ElapsedMilliseconds}");
      return mytp;
    }

    /// <summary>
    /// Same steps as the overload above, but direction is passed to the ray overload of
    /// GetSignedDistance.
    /// </summary>
    public static Tuple<double, Vector3d, Vector3d> GetRayTeethDistance(DMesh3 tooth1, MatrixTransform3D tooth1TD3, DMesh3 tooth2, MatrixTransform3D tooth2TD3, Vector3d direction, bool exact = true, bool save = false) {
      Stopwatch st = new Stopwatch();
      st.Start();
      if (!tooth1TD3.Matrix.IsIdentity) {
        foreach (var vIdx in tooth1.VertexIndices()) {
          var t_Point = tooth1.GetVertex(vIdx);
          t_Point = TransformVertex(t_Point, tooth1TD3.Matrix);
          tooth1.SetVertex(vIdx, t_Point);
        }
      }

      if (!tooth2TD3.Matrix.IsIdentity) {
        foreach (var vIdx in tooth2.VertexIndices()) {
          var t_Point = tooth2.GetVertex(vIdx);
          t_Point = TransformVertex(t_Point, tooth2TD3.Matrix);
          tooth2.SetVertex(vIdx, t_Point);
        }
      }

      Tuple<Vector3d, Vector3d> pos = new Tuple<Vector3d, Vector3d>(Vector3d.Zero, Vector3d.Zero);
      double distance = MeshUtil.GetSignedDistance(tooth1, tooth2, direction, ref pos, exact, save);

      double t_Distance = distance;
      Vector3d pt1 = pos.Item1;
      Vector3d pt2 = pos.Item2;
      Tuple<double, Vector3d, Vector3d> mytp = new Tuple<double, Vector3d, Vector3d>(t_Distance, pt1, pt2);

      st.Stop();

      Console.WriteLine($"Distance with transformation {mytp.Item1} in {st.ElapsedMilliseconds}");
      return mytp;
    }

    /// <summary>
    /// Overload without matrices: the meshes are used as they stand, with no vertex pass, timing or
    /// console output in this method.
    /// </summary>
    public static Tuple<double, Vector3d, Vector3d> GetTeethDistance(DMesh3 tooth1, DMesh3 tooth2, bool exact = true, bool save = false) {
      Tuple<Vector3d, Vector3d> pos = new Tuple<Vector3d, Vector3d>(Vector3d.Zero, Vector3d.Zero);
      var distance = MeshUtil.GetSignedDistance(tooth1, tooth2, ref pos, exact, save);

      double t_Distance = distance;
      Vector3d pt1 = pos.Item1;
      Vector3d pt2 = pos.Item2;
      Tuple<double, Vector3d, Vector3d> mytp = new Tuple<double, Vector3d, Vector3d>(t_Distance, pt1, pt2);

      return mytp;
    }

    /// <summary>
    /// Ray counterpart of the overload above, with no vertex pass, timing or console output.
    /// </summary>
    public static Tuple<double, Vector3d, Vector3d> GetRayTeethDistance(DMesh3 tooth1, DMesh3 tooth2, Vector3d direction, bool exact = true, bool save = false) {
      Tuple<Vector3d, Vector3d> pos = new Tuple<Vector3d, Vector3d>(Vector3d.Zero, Vector3d.Zero);
      var distance = MeshUtil.GetSignedDistance(tooth1, tooth2, direction, ref pos, exact, save);

      double t_Distance = distance;
      Vector3d pt1 = pos.Item1;
      Vector3d pt2 = pos.Item2;
      Tuple<double, Vector3d, Vector3d> mytp = new Tuple<double, Vector3d, Vector3d>(t_Distance, pt1, pt2);

      return mytp;
    }

    /// <summary>
    /// Parses the file (full)name generated by an Galronex Scanner
    /// Usually, they contain a whitespace separator between the first and last name.
    /// </summary>
    /// <param name="fullName">Full name (usually "{First name} {last name}"), can have a case number in the second part</param>
    /// <returns>The first and last name as a out tuple parameter</returns>
    public static System.Tuple<string, string> ParseName(string fullName) {
      // Output names
      string firstName = string.Empty;
      // Split uses single spaces only. "aa bb" gives ("aa", "bb") and "aa" gives ("aa", ""). A
      // trailing space, as in "aa ", makes the last token empty, so lastName stays empty. A null
      // fullName throws on Split.
      string lastName = string.Empty;
      // Splits, works with names with more than 2 words
      string[] fullNameSplits = fullName.Split(' ');
      // The first one is always the first name as a filename
      firstName = fullNameSplits[0];
      // IF there is a full name and not just the case, we pick it
      if (fullNameSplits.Length > 1) {
        // The last one can ba a case name also, so the case takes precedence and we don't save it at all
        lastName = fullNameSplits.Last().Length != 0 ? fullNameSplits[1] : string.Empty;
        // If there is a case name (theoretically after first and last name), first name is the 1st and last name is the 3rd string
        if (fullNameSplits.Length > 2) {
          // With three or more tokens the third one wins, so "aa bb cc" gives ("aa", "cc"). A
          // double space in "aa  bb" splits into ["aa", "", "bb"] and also lands here, giving
          // ("aa", "bb"). Tokens after the third are ignored.
          firstName = fullNameSplits[0];
          lastName = fullNameSplits[2];
        }
      }

      // return the named Tuple and return
      return new System.Tuple<string, string>(firstName, lastName);
    }
    /// <summary>
    /// This method generates the necessary dictionary for the Parser to work correctly
    /// </summary>
    /// <param name="caseNumber">Case Id for public order id</param>
    /// <param name="orderReference">Doctor selected reference</param>
    /// <param name="pattern">Getted as file separator setting</param>
    /// <param name="type">Type of aligner</param>
    /// <param name="number">Aligner number</param>
    /// <param name="Arch">Upper or lower jaw</param>
    /// <param name="patientName">Patient name used for file identification</param>
    /// <returns>A custom response model</returns>
    public static GarroTor.Parser.Interpret.Model.CompilerResponse ParseAlignerNamePattern(int caseNumber, string orderReference, string pattern, string type, string number, GarroLix.Tools.Arches Arch, string extension, string doctorName, string patientName) {
      // Generating the pasrser and splitting the parsed name 
      var toParser = new GarroTor.Parser.Interpret.SyntacticAnalizer(pattern);
      // A null, empty or whitespace patient name is replaced before parsing, so ParseName never
      // gets null from this caller. "Demo Demo" gives "Demo" as both first and last name.
      var fullName = ParseName(string.IsNullOrWhiteSpace(patientName) ? "Demo Demo" : patientName);

      // Generating the data to pass to the parser
      var data = new GarroTor.Parser.Interpret.Model.GeneralData() {
        Arch = Arch.ToString(),
        DoctorName = doctorName,
        Extension = extension,
        Number = number,
        OrderPublicId = TorviLio.Utils.GetOrderPublicId(caseNumber).ToString(),
        PatientFirstName = fullName.Item1,
        PatientLastName = fullName.Item2,
        ReferenceNumber = orderReference,
        Type = type
      };

      // PArse the names
      var stlExportFile = toParser.Compiler(data);
      // The response comes straight from Compiler. Apart from the parsed names, Arch as its enum
      // name and the looked-up OrderPublicId, every field is passed through unchanged.
      return stlExportFile;
    }
    #region "Useful funcs"
    /// <summary>
    /// Turns a bounded implicit surface into a triangle mesh with marching cubes, using numcells
    /// cubes across the longest side of its bounds.
    /// </summary>
    private static Func<BoundedImplicitFunction3d, int, DMesh3> generateMeshF =
        (BoundedImplicitFunction3d root, int numcells) => {
          MarchingCubes mc = new MarchingCubes();
          mc.Implicit = root;
          mc.RootMode = MarchingCubes.RootfindingModes.LerpSteps;      // cube-surface crossings
          mc.RootModeSteps = 5;                                        // use this many steps
          mc.Bounds = root.Bounds();
          // Example: bounds whose longest side is 20 with numcells 64 give a cube size of 0.3125.
          // The three-cube margin added next then grows each side by 0.9375.
          mc.CubeSize = mc.Bounds.MaxDim / numcells;
          mc.Bounds.Expand(3 * mc.CubeSize);        // have to leave space for cubes outside surface
          mc.Generate();
          // Vertex normals are computed before the mesh is returned, so callers receive a mesh
          // that already has normals.
          MeshNormals.QuickCompute(mc.Mesh);
          return mc.Mesh;
        }
        ;

    /// <summary>
    /// Samples the mesh's signed distance on a grid and wraps it as a trilinear implicit. Exact
    /// distances are kept in a band wide enough to reach max_offset.
    /// </summary>
    private static Func<DMesh3, int, double, BoundedImplicitFunction3d> meshToImplicitF =
        (DMesh3 meshIn, int numcells, double max_offset) => {
          double meshCellsize = meshIn.CachedBounds.MaxDim / numcells;
          MeshSignedDistanceGrid levelSet = new MeshSignedDistanceGrid(meshIn, meshCellsize);
          // Example: a 40-unit mesh with 100 cells gives a cell size of 0.4. A max_offset of 1.0
          // then gives (int)2.5 + 1 = 3 cells, and the +1 adds a cell beyond the truncated count.
          levelSet.ExactBandWidth = (int)(max_offset / meshCellsize) + 1;
          levelSet.Compute();

          return new DenseGridTrilinearImplicit(levelSet.Grid, levelSet.GridOrigin, levelSet.CellSize);
        };

    private static Func<DMesh3, int, BoundedImplicitFunction3d> meshToBlendImplicitF =
       (DMesh3 meshIn, int numcells) => {
         double meshCellsize = meshIn.CachedBounds.MaxDim / numcells;
         MeshSignedDistanceGrid levelSet = new MeshSignedDistanceGrid(meshIn, meshCellsize);
         // The grid is grown by a quarter of the bounding-box diagonal and filled in FullGrid
         // mode, so distance values exist well away from the surface as well.
         levelSet.ExpandBounds = meshIn.CachedBounds.Diagonal * 0.25;
         levelSet.ComputeMode = MeshSignedDistanceGrid.ComputeModes.FullGrid;
         levelSet.Compute();

         return new DenseGridTrilinearImplicit(levelSet.Grid, levelSet.GridOrigin, levelSet.CellSize);
       };
    #endregion
  }
  /// <summary>
  /// A specific 3D Line segment
  /// </summary>
  public class Arista {
    /// <summary>
    /// Directed edge from V1 to V2; ContainsArista treats the two directions as different edges.
    /// </summary>
    public Point3D V1 { get; set; }
    public Point3D V2 { get; set; }
  }
  /// <summary>
  /// 3D triangle with a segments, considering the right-hand rule
  /// </summary>
  public class Triangle {
    public Point3D V1 { get; set; }
    public Point3D V2 { get; set; }
    public Point3D V3 { get; set; }
    public List<Arista> Aristas { get; set; }

    public Triangle(Point3D v1, Point3D v2, Point3D v3) {
      V1 = v1;
      V2 = v2;
      V3 = v3;
      // The first three edges follow v1→v2→v3→v1 and the last three run the same edges reversed,
      // so an edge matches in either direction.
      Aristas = new List<Arista> {
        new Arista(){V1 =v1,V2 =v2},
        new Arista(){V1 =v2,V2 =v3},
        new Arista(){V1 =v3,V2 =v1},

        new Arista(){V1 =v1,V2 =v3},
        new Arista(){V1 =v3,V2 =v2},
        new Arista(){V1 =v2,V2 =v1}
      };
    }

    public bool ContainsArista(Arista a) {
      // Point3D equality compares X, Y and Z exactly, so endpoints that differ only by rounding do
      // not match.
      return Aristas.Any(p => p.V1 == a.V1 && p.V2 == a.V2);
    }
  }
  /// <summary>
  /// just a point in the 3d space
  /// </summary>
  public class Point3DVector {

    /// <summary>
    /// Only the point is set; Vector3D stays null and Section stays 0.
    /// </summary>
    public Point3DVector(Point3D point3D) {
      Point3D = point3D;
    }

    public Point3DVector(Point3D point3D, Vector3D? vector, int Section) {
      Point3D = point3D;
      Vector3D = vector;
      this.Section = Section;
    }

    public Point3D Point3D { get; set; }
    public Vector3D? Vector3D { get; set; }
    public int Section { get; set; }
  }
  /// <summary>
  /// This tools are used to get the straight and geodesic distance over a mesh considering a start and end point
  /// </summary>
  public class GeodesicTools {
    public const double GEODESIC_INF = 1e100;
    public const double SMALLEST_INTERVAL_RATIO = 1E-6;

    /// by the law of cosines
    public static double cos_from_edges(double a, double b, double c) {
      // Returns the cosine of the angle opposite side a. Example: a = 5, b = 3, c = 4 gives (9 +
      // 16 − 25) / 24 = 0, a right angle.
      double aCos = (b * b + c * c - a * a) / (2 * b * c);
      // in case of lose precision
      aCos = Math.Max(aCos, -1.0);
      // The clamp keeps rounding error from pushing the value outside [−1, 1], where Math.Acos
      // returns NaN. A zero b or c divides by zero: infinities clamp to ±1, but a NaN passes
      // through Math.Max and Math.Min unchanged.
      return Math.Min(aCos, 1.0);
    }

    /// by the law of cosines
    public static double angle_from_edges(double a, double b, double c) {
      // The result is in radians within [0, π] because the cosine has already been clamped.
      return Math.Acos(cos_from_edges(a, b, c));

    }

    /// <summary>
    /// Split a segment in a number of points equidistant between themselves
    /// </summary>
    /// <param name="star"></param>
    /// <param name="end"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    public static List<Vector3d> SplitSegment(Vector3d star, Vector3d end, int count) {
      // Segment3d.PointBetween maps 0 to star and 1 to end, so the list runs from star to end in
      // order.
      List<Vector3d> result = new List<Vector3d>();
      var segment = new Segment3d(star, end);
      // Example: count 4 gives a step of 0.25 and points at 0, 0.25, 0.5, 0.75 and 1, which is
      // count + 1 points. A count of 0 makes the step infinite, so only star is returned.
      var idx = 1.0 / count;
      var iteration = 0.0;

      // The 1.001 bound keeps the end point when the summed steps fall just short of 1, as with
      // ten steps of 0.1, which add up to 0.9999999999999999.
      while (iteration < 1.001) {
        result.Add(segment.PointBetween(iteration));
        iteration += idx;
      }
      return result;
    }

    /// <summary>
    /// Method to get a stright line
    /// </summary>
    /// <param name="mesh"></param>
    /// <param name="start"></param>
    /// <param name="goal"></param>
    /// <returns></returns>
    public static List<Tuple<int, int, Vector3d>> GetPath(DMesh3 mesh, int start, int goal) {
      // A new AStarAlgorithm is built over the mesh on every call, and start and goal are passed
      // to FindPath as given.
      AStarAlgorithm pathfinder = new AStarAlgorithm(mesh);
      List<Tuple<int, int, Vector3d>> result = pathfinder.FindPath(start, goal);
      return result;
    }

    /// <summary>
    /// Method to get geodesics path
    /// </summary>
    /// <param name="mesh"></param>
    /// <param name="start"></param>
    /// <param name="goal"></param>
    /// <returns></returns>
    public static List<Tuple<int, int, Vector3d>> GetExactPath(DMesh3 mesh, int start, int goal) {
      AStarAlgorithm pathfinder = new AStarAlgorithm(mesh);
      // Same as GetPath, but it calls FindExactPath with a fixed third argument of 20.
      List<Tuple<int, int, Vector3d>> result = pathfinder.FindExactPath(start, goal, 20);
      return result;
    }
  }
}

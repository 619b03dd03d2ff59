/*
 * Holds one dental arch mesh, loaded from an STL path (lower or upper is chosen from the name) or
 * from a DMesh3, and prepares it for printing. Axis-aligned probe rays cast near both ends of the
 * bounding box's thinnest side set axis, x_pos, y_pos, z_pos, width and toothPosition. The
 * cutter-plane, hollowing, text, mark, base and rotation methods read those fields, and re-run
 * _GetMeshPosition while position_founded is false. The box is cached in modelBoundingBox, and
 * while boundingBoxState is not NullValue the box-reading methods measure against that cached box.
 * PrepareImpresion chains mark, hollow, text, base and rotation in that order, each step optional.
 */
#region Using References
using g3;
using gs;
using System;
using System.IO;
using System.Collections.Generic;
using Text3D;

using System.Linq;
#endregion

namespace GarroLix.Common
{
  /// <summary>
  /// This class represents a Jaw Model
  /// </summary>
  public class JawModel
  {
    /// <summary>
    /// Enumerator for boundingbox computation state
    /// </summary>
    public enum BBState
    {
      /// <summary>
      /// Any state other than NullValue makes the box-reading methods use modelBoundingBox as
      /// stored; NullValue makes them measure the mesh with GetBoundingBox and switch the state to
      /// Computed.
      /// </summary>
      NullValue = 0, //  Null value after loading
      Computed = 1, // Boundingbox computed after load
      Updated = 2, // Boundingbox updated
    }

    /// <summary>
    /// Create a sparse grid with the distance implicit function of the mesh
    /// </summary>
    private readonly Func<DMesh3, int, double, BoundedImplicitFunction3d> _meshToImplicitF = (meshIn, numcells, maxOffset) =>
    {
      // Cell size splits the longest bounding-box side into numcells: a longest side of 64 with
      // 128 cells gives cells of 0.5 units.
      double meshCellsize = meshIn.CachedBounds.MaxDim / numcells;

      // ExactBandWidth is counted in cells and covers the offset plus one cell: offset 2 with
      // cells of 0.5 gives (int)(2 / 0.5) + 1 = 5, so distances are exact out to the depth where
      // the offset surface is later extracted.
      var levelSet = new MeshSignedDistanceGrid(meshIn, meshCellsize)
      {
        ExactBandWidth = (int)(maxOffset / meshCellsize) + 1
      };

      // Compute fills the grid; it has to run before Grid, GridOrigin and CellSize are read on the
      // next line.
      levelSet.Compute();

      // Trilinear interpolation turns the sampled grid into a function that can be evaluated at
      // any point inside it, which the offset wrapper and marching cubes need.
      return new DenseGridTrilinearImplicit(levelSet.Grid, levelSet.GridOrigin, levelSet.CellSize);
    };

    /// <summary>
    /// Generate the mesh from a grid of implicit function, using the marching cubes
    /// </summary>
    private readonly Func<BoundedImplicitFunction3d, int, DMesh3> _generateMeshF = (root, numcells) =>
    {
      // Marching cubes samples the implicit function on a regular lattice over its bounds;
      // LerpSteps with 5 iterations refines where each surface vertex sits along a cube edge.
      MarchingCubes c = new MarchingCubes
      {
        Implicit = root,
        RootMode = MarchingCubes.RootfindingModes.LerpSteps,      // cube-edge convergence method
        RootModeSteps = 5,                              // number of iterations
        Bounds = root.Bounds()
      };
      // Cube size follows the same rule as the grid cells: longest side divided by numcells, so
      // 128 gives about 128 cubes along that side.
      c.CubeSize = c.Bounds.MaxDim / numcells;
      // The bounds grow by three cubes on each side so that surface lying at or just past the
      // function's bounds is still sampled and closed.
      c.Bounds.Expand(3 * c.CubeSize);
      c.Generate();
      var mesh = c.Mesh;

      // Vertex normals are computed here so the returned mesh carries them.
      MeshNormals.QuickCompute(mesh);

      return mesh;
    };

    #region Class Fields
    /// <summary>
    /// -1 until a loader sets it; the file constructor sets 0 for a name containing "Lower" and 1
    /// for "Upper", and the obsolete GetCutterPlane branches on whether it is 0.
    /// </summary>
    private int position;
    /// <summary>
    /// The working mesh; cutting, hole filling, hollowing and text or base merging modify or
    /// replace it.
    /// </summary>
    private DMesh3Splitteable model;
    private string fileName;
    private bool wasCutted, wasCuttedAutomaticaly;
    /// <summary>
    /// 1 when the first probe point of the position search matched, 2 when the second did;
    /// CutHollow picks the extracted piece from it, and the fallback cut in CutModelAutomaticaly
    /// sets it to 2.
    /// </summary>
    private int toothPosition;
    /// <summary>
    /// Assigned only in the constructors, so after the mesh is cut or merged it still describes the
    /// mesh as it was loaded.
    /// </summary>
    private AxisAlignedBox3d modelBoundingBox;
    private BBState boundingBoxState;
    /// <summary>
    /// Smallest distance between two opposite ray hit sets found by _GetMeshPosition; AddText3D
    /// divides it by the text length to size the letters.
    /// </summary>
    private double width;
    #endregion

    #region Properties
    /// <summary>
    /// Property x_pos, access and change the value of the x position with respect to the center
    /// </summary>
    public int x_pos { get; set; }
    /// <summary>
    /// Property y_pos, access and change the value of the y position with respect to the center
    /// </summary>
    public int y_pos { get; set; }
    /// <summary>
    /// Property z_pos, access and change the value of the z position with respect to the center
    /// </summary>
    public int z_pos { get; set; }
    /// <summary>
    /// Property axis, access and change the value of the axis
    /// </summary>
    public int axis { get; set; }
    /// <summary>
    /// Property position_founded, access and change the value position_founded
    /// </summary>
    public bool position_founded { get; set; }
    /// <summary>
    /// Property Model, access and change the value of the DMesh3Splitteable Model
    /// </summary>
    public DMesh3Splitteable Model
    {
      // Replacing the mesh here leaves modelBoundingBox, boundingBoxState and the position fields
      // as they were.
      get { return model; }
      set { model = value; }
    }
    /// <summary>
    /// Property Position, access and change the value of the int Position
    /// This value depends on if the mesh is Upper or Lower
    /// Case Lower: position = 0
    /// Case Upper: position = 1
    /// </summary>
    public int Position
    {
      get { return position; }
      set { position = value; }
    }
    /// <summary>
    /// Property Position, access and change the value of the string FileName
    /// This value depends on if the mesh is Upper or Lower contain the final
    /// string "_Lower.stl" or "_Upper.stl"
    /// </summary>
    public string FileName
    {
      get { return fileName; }
      set { fileName = value; }
    }
    /// <summary>
    /// Property Position, access and change the value of the bool WasCutted
    /// This depends on if the mesh was aplied the plane cut
    /// </summary>
    public bool WasCutted
    {
      get { return wasCutted; }
      set { wasCutted = value; }
    }
    /// <summary>
    /// Property Position, access and change the value of the bool WasCuttedAutomaticaly
    /// This depends on if the plane cut was placed automatically
    /// </summary>
    public bool WasCuttedAutomaticaly
    {
      get { return wasCuttedAutomaticaly; }
      set { wasCuttedAutomaticaly = value; }
    }
    
    /// <summary>
    /// Property ToothPosition, access and change the value of the int ToothPosition
    /// This depends on if the plane cut was placed automatically
    /// </summary>
    public int ToothPosition
    {
      get { return toothPosition; }
      set { toothPosition = value; }
    }
    /// <summary>
    /// Property ModelBoundingBox, access and change the value of the AxisAlignedBox3d ModelBoundingBox
    /// This gets the Box that envolves the model
    /// </summary>
    public AxisAlignedBox3d ModelBoundingBox
    {
      // Read-only from outside; the backing field is assigned only by the constructors.
      get { return modelBoundingBox; }
     
    }
    /// <summary>
    ///  Property BoundingBoxState, access and change the value of the BBState BoundingBoxState
    /// The value depends on if the ModelBoundingBox was calculated, is calculated, or is not calculated
    /// </summary>
    public BBState BoundingBoxState
    {
      get { return boundingBoxState; }
      set { boundingBoxState = value; }
    }
    #endregion
    #region Constructors
    /// <summary>
    /// Method default constructor, initialize default values
    /// </summary>
    public JawModel()
    {
      // A fresh instance has an empty mesh, no side (-1), axis 2, width 1 and an empty box marked
      // NullValue, so the first box read measures the mesh itself.
      model = new DMesh3Splitteable();
      wasCutted = false;
      wasCuttedAutomaticaly = false;
      position = -1;
      x_pos = 0;
      y_pos = 0;
      z_pos = 0;
      axis = 2;
      width = 1;
      position_founded = false;
      modelBoundingBox = new AxisAlignedBox3d();
      boundingBoxState = BBState.NullValue;
    }
    /// <summary>
    /// Method constructor for deep copy
    /// </summary>
    /// <param name="copy">JawModel to copy into new instance</param>
    public JawModel(JawModel copy)
    {
      position = copy.position;
      // The mesh object is duplicated from the source. fileName and toothPosition are
      // not copied and keep their defaults.
      model = copy.model == null ? null : new DMesh3Splitteable(copy.model);
      wasCutted = copy.wasCutted;
      wasCuttedAutomaticaly = copy.wasCuttedAutomaticaly;
      x_pos = copy.x_pos;
      y_pos = copy.y_pos;
      z_pos = copy.z_pos;
      axis = copy.axis;
      width = copy.width;
      position_founded = copy.position_founded;
      // The box and its state are taken over as they are, so the copy reads the same cached box
      // instead of measuring its own mesh.
      modelBoundingBox = copy.modelBoundingBox;
      boundingBoxState = copy.boundingBoxState;
    }
    /// <summary>
    /// Method constructor asigns target position, FileName and tries to open the mesh in the target
    /// path.
    /// </summary>
    /// <param name="stlFilename">Path where the mesh is located</param>
    public JawModel(string stlFilename)
    {
      // When the file does not exist nothing is assigned: the model stays null, the state stays
      // NullValue and the other fields keep their type defaults.
      if (File.Exists(stlFilename))
      {
        // The match is case-sensitive and "Lower" is tested first, so a path holding both words
        // loads as lower; a path with neither sets fileName but leaves the model null.
        if (stlFilename.Contains("Lower"))
        {
          position = 0;
          model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(stlFilename));
          // The position search runs before modelBoundingBox is assigned; with the state still
          // NullValue it measures the freshly read mesh and sets the state to Computed.
          position_founded = _GetMeshPosition();
          modelBoundingBox = BoundsUtil.Bounds(model);
          boundingBoxState = BBState.Computed;
        }
        else if (stlFilename.Contains("Upper"))
        {
          position = 1;
          model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(stlFilename));
          position_founded = _GetMeshPosition();
          modelBoundingBox = BoundsUtil.Bounds(model);
          boundingBoxState = BBState.Computed;
        }
        fileName = stlFilename;
        wasCutted = false;
        wasCuttedAutomaticaly = false;
      }
    }
    /// <summary>
    /// Method constructor that opens a mesh from a DMesh3
    /// </summary>
    /// <param name="mesh">Mesh with data </param>
    public JawModel(DMesh3 mesh)
    {
      // The mesh is wrapped with no file name, so fileName stays null and position is -1; AddMark
      // skips its text when fileName is null.
      model = new DMesh3Splitteable(mesh);
      position_founded = _GetMeshPosition();
      modelBoundingBox = BoundsUtil.Bounds(model);
      boundingBoxState = BBState.Computed;
      wasCutted = false;
      wasCuttedAutomaticaly = false;
      position = -1;

    }
    #endregion
    #region Methods
    /// <summary>
    /// Fill the hole with simpler methods preferring min area algorithm
    /// </summary>
    public void RemoveHoles()
    {
      // Holes are closed in up to three passes: three- and four-vertex loops first, then each
      // remaining loop if the mesh is still open, then, if that pass saw open spans, a bowtie
      // split followed by one more full pass.
      int numBowtiesFixed = 0;
      fill_trivial_holes(model, out int nRemainingH, out bool saw_spans);
      // IsClosed is false while boundary edges remain, so the broader pass runs only when the
      // small-loop pass left holes.
      if (!model.IsClosed())
      {
        fill_any_holes(model, out int nRemainingW, out bool saw_spans_W);
        // Open spans are boundary chains that MeshBoundaryLoops could not close into loops; the
        // bowtie split and the repeated pass are aimed at that case.
        if (saw_spans_W)
        {
          // try to fix bowties
          MeshEditor ed = new MeshEditor(model);
          // DisconnectAllBowties splits vertices shared by separate triangle fans, repeating up to
          // 10 times, so the boundary can then be traced as loops.
          numBowtiesFixed = ed.DisconnectAllBowties(10);
          fill_any_holes(model, out nRemainingW, out saw_spans_W);
        }
      }
    }
    /// <summary>
    /// Fill trivial holes (3 edges or 4 edges without obtuses triangles)
    /// </summary>
    /// <param name="mesh">Mesh to fill holes</param>
    /// <param name="nRemaining">Out holes remaining</param>
    /// <param name="saw_spans">Out if there is holes</param>
    private static void fill_trivial_holes(DMesh3 mesh, out int nRemaining, out bool saw_spans)
    {
      // Passing true computes the loops at construction, and SawOpenSpans reports boundary chains
      // that could not be closed.
      MeshBoundaryLoops loops = new MeshBoundaryLoops(mesh, true);

      nRemaining = 0;
      saw_spans = loops.SawOpenSpans;

      foreach (var loop in loops)
      {
        bool filled = false;
        // A three-vertex hole needs a single triangle, which SimpleHoleFiller adds.
        if (loop.VertexCount == 3)
        {
          SimpleHoleFiller filler = new SimpleHoleFiller(mesh, loop);
          filled = filler.Fill();
        }
        else if (loop.VertexCount == 4)
        {
          // A four-vertex hole first tries MinimalHoleFill and falls back to SimpleHoleFiller when
          // that reports failure.
          MinimalHoleFill filler = new MinimalHoleFill(mesh, loop);
          filled = filler.Apply();
          if (!filled)
          {
            SimpleHoleFiller baseFiller = new SimpleHoleFiller(mesh, loop);
            filled = baseFiller.Fill();
          }
        }
        // Loops of five or more vertices are not attempted in this method, so they are counted as
        // remaining.
        if (!filled)
          nRemaining++;
      }
    }
    /// <summary>
    /// Fill any holes 
    /// </summary>
    /// <param name="mesh">Mesh to fill holes</param>
    /// <param name="nRemaining">Out holes remaining</param>
    /// <param name="saw_spans">Out if there is holes</param>
    private static void fill_any_holes(DMesh3 mesh, out int nRemaining, out bool saw_spans)
    {
      // Unlike the trivial pass, loops of any size are attempted here, in the same MinimalHoleFill
      // then SimpleHoleFiller order.
      MeshBoundaryLoops loops = new MeshBoundaryLoops(mesh, true);

      nRemaining = 0;
      saw_spans = loops.SawOpenSpans;

      foreach (var loop in loops)
      {
        MinimalHoleFill filler = new MinimalHoleFill(mesh, loop);
        bool filled = filler.Apply();
        if (!filled)
        {
          SimpleHoleFiller baseFiller = new SimpleHoleFiller(mesh, loop);
          filled = baseFiller.Fill();
        }
      }
    }
    /// <summary>
    /// Get the mark of the filename, where the mark is the info the name have
    /// between "_" and the last "."
    /// </summary>
    /// <returns>The name mark in the current filename</returns>
    public string GetMark()
    {
      // The last four characters are dropped as the extension and the text after the last
      // underscore is kept: "C:/scans/case_Lower.stl" gives "Lower"; a name with no underscore
      // gives the whole path minus four characters, and a null fileName throws.
      string nombre_archivo = fileName;
      string mark = nombre_archivo.Remove(nombre_archivo.Length - 4).Substring(nombre_archivo.LastIndexOf("_") + 1);
      return mark;
    }
    /// <summary>
    /// Get a True Bounding box containing the mesh
    /// </summary>
    /// <returns>bounding box containg the mesh</returns>
    public AxisAlignedBox3d GetBoundingBox()
    {
      // Measures the current mesh on each call and does not touch modelBoundingBox or
      // boundingBoxState.
      return BoundsUtil.Bounds(model);
    }
    /// <summary>
    /// Method that try to find the position respect the center of gravity of the object
    /// </summary>
    /// <param name="x">x position</param>
    /// <param name="y">y position</param>
    /// <param name="z">z position</param>
    /// <param name="axis">axy where bite ocurs</param>
    /// <param name="internal_width">Width of the jaw piece</param>
    /// <returns>if the position was founded</returns>
    public bool GetMeshPosition(ref int x, ref int y, ref int z, ref int axis, ref double internal_width)
    {
      // Same probe as _GetMeshPosition, but the results go to the ref arguments, and a probe point
      // is accepted when its four ray counts sum to exactly 6 rather than by check_count.
      AxisAlignedBox3d box; // Variable for the bounding box
      if (boundingBoxState != BBState.NullValue)
      {
        box = modelBoundingBox;
      }
      else
      {
        box = GetBoundingBox();
        boundingBoxState = BBState.Computed;
      }
      Vector3d g_center = box.Center; // Center of the bounding box;
      Vector3d ct11, ct12;
      ct11 = new Vector3d();
      ct12 = new Vector3d();
      // The offsets are cleared first, so the coordinate the matching branch does not set comes
      // back as 0.
      x = 0; y = 0; z = 0;
      bool mesh_ok = true;
      // Variables for the intersections of the rays casted from the first point
      // first direction + and - 
      List<Vector3d> yxmax = new List<Vector3d>();
      List<Vector3d> yxmin = new List<Vector3d>();
      // second direction + and -
      List<Vector3d> yzmax = new List<Vector3d>();
      List<Vector3d> yzmin = new List<Vector3d>();
      // Variables for the intersections of the rays casted from the second point
      // first direction + and -
      List<Vector3d> xxmax = new List<Vector3d>();
      List<Vector3d> xxmin = new List<Vector3d>();
      // second direction + and -
      List<Vector3d> xzmax = new List<Vector3d>();
      List<Vector3d> xzmin = new List<Vector3d>();
      // Variable for the minimal distance 
      double min_dist = double.MaxValue;

      // Switch by axis where move on
      if (box.MinDim == box.Width) // This means move on width, so the cut ocurs on (xy)
        axis = 0;
      else if (box.MinDim == box.Height)
        axis = 1;
      else
        axis = 2;
      // The thinnest box side picks the case: a box of 60 by 20 by 50 has MinDim 20 equal to
      // Height, giving axis 1, and ties go to Width first, then Height. Here axis is the ref
      // parameter, so the caller receives it and the axis property is unchanged, while
      // toothPosition is still written to the field.
      switch (axis)
      {
        // Axis 1: probe points sit 0.25 inside the top and bottom faces on the vertical line
        // through the box center, and each casts four rays of length 1000 along +x, -x, +z and -z.
        case 1: //(xy) plane
                //x = -1 x = 1  z = -1 z = 1 respect to center
          double height = box.Height / 2 - 0.25;
          Vector3d c1 = new Vector3d(g_center.x, g_center.y + height, g_center.z);
          Vector3d c2 = new Vector3d(g_center.x, g_center.y - height, g_center.z);
          //x+ xy maximum
          Vector3d max1 = new Vector3d(c1.x + 1000, c1.y, c1.z);
          //x- xy maximum
          Vector3d min1 = new Vector3d(c1.x - 1000, c1.y, c1.z);
          //z+ yz maximum
          Vector3d a_max1 = new Vector3d(c1.x, c1.y, c1.z + 1000);
          //z- yz maximum
          Vector3d a_min1 = new Vector3d(c1.x, c1.y, c1.z - 1000);

          // Now with C2
          //x+ xy maximum
          Vector3d max2 = new Vector3d(c2.x + 1000, c2.y, c2.z);
          //x- xy maximum
          Vector3d min2 = new Vector3d(c2.x - 1000, c2.y, c2.z);
          //z+ yz 
          Vector3d a_max2 = new Vector3d(c2.x, c2.y, c2.z + 1000);
          //z- yz maximum
          Vector3d a_min2 = new Vector3d(c2.x, c2.y, c2.z - 1000);

          //Get the intersections
          int yxc1max = MeshUtil.FindAllIntersections(model, c1, max1, ref yxmax); //Intersection xy-ymax
          // Each direction has its own hit list, which minimal_distance later pairs with the list
          // of the opposite direction.
          int yxc1min = MeshUtil.FindAllIntersections(model, c1, min1, ref yxmin); //Intersection xy-xmin
          int yzc1max = MeshUtil.FindAllIntersections(model, c1, a_max1, ref yzmax); //Intersection (zy)-zmax
          int yzc1min = MeshUtil.FindAllIntersections(model, c1, a_min1, ref yzmin); //Intersection (zy)-zmin

          max2 = new Vector3d(c2.x + 1000, c2.y, c2.z);
          min2 = new Vector3d(c2.x - 1000, c2.y, c2.z);
          a_max2 = new Vector3d(c2.x, c2.y, c2.z + 1000);
          a_min2 = new Vector3d(c2.x, c2.y, c2.z - 1000);

          //Get the intersections
          int yxc2max = MeshUtil.FindAllIntersections(model, c2, max2, ref xxmax);
          int yxc2min = MeshUtil.FindAllIntersections(model, c2, min2, ref xxmin);
          int yzc2max = MeshUtil.FindAllIntersections(model, c2, a_max2, ref xzmax);
          int yzc2min = MeshUtil.FindAllIntersections(model, c2, a_min2, ref xzmin);

          // A probe is accepted when its four counts add up to 6, for example +x 0, -x 2, +z 2, -z
          // 2; the upper probe c1 is checked first and wins when both match.
          if ((yxc1max + yxc1min + yzc1max + yzc1min == 6) ||
            (yxc2max + yxc2min + yzc2max + yzc2min == 6)
            )
          {
            if (yxc1max + yxc1min + yzc1max + yzc1min == 6)
            {
              // toothPosition 1 records that the upper probe matched.
              toothPosition = 1;
              // When the x rays share 2 hits the z rays hold the other 4; x becomes -1 if the +x
              // ray met nothing and 1 otherwise, and the width is the gap between the +z and -z
              // hits.
              if (yxc1max + yxc1min == 2)
              {
                if (yxc1max == 0)
                {
                  x = -1; y = 1;
                }
                else
                {
                  x = 1; y = 1;
                }
                internal_width = minimal_distance(yzmax, yzmin, ref ct11, ref ct12);
              }
              else
              {
                // Otherwise the z rays give the sign in the same way, and the width comes from the
                // pair of x hit lists.
                if (yzc1max == 0)
                {
                  z = -1; y = 1;
                }
                else
                {
                  z = 1; y = 1;
                }
                internal_width = minimal_distance(yxmax, yxmin, ref ct11, ref ct12);
              }
            }
            else
            {
              // toothPosition 2 marks the lower probe c2, y becomes -1, and the xx and xz lists
              // filled from c2 give the width.
              toothPosition = 2;
              if (yxc2max + yxc2min == 2)
              {
                if (yxc2max == 0)
                {
                  x = -1; y = -1;
                }
                else
                {
                  x = 1; y = -1;
                }
                internal_width = minimal_distance(xzmax, xzmin, ref ct11, ref ct12);

              }
              else
              {
                if (yzc2max == 0)
                {
                  z = -1; y = -1;
                }
                else
                {
                  z = 1; y = -1;
                }
                internal_width = minimal_distance(xxmax, xxmin, ref ct11, ref ct12);
              }
            }
          }
          else
          {
            // Neither probe matched, so false is returned with x, y and z at 0 and internal_width
            // unchanged.
            mesh_ok = false;
          }
          break;
        case 0: // (zy) plane
                //y = -1 y = 1  z = -1 z = 1 respect to center
          double a_width = box.Width / 2 - 0.25;
          // This case takes its inset from the box width, since the probes move along x.
          Vector3d b1 = new Vector3d(g_center.x + a_width, g_center.y, g_center.z);
          // b1 and b2 sit 0.25 inside the +x and -x faces; their rays run along ±y and ±z, so a
          // match sets y or z from the empty direction and x to +1 for b1 or -1 for b2.
          Vector3d b2 = new Vector3d(g_center.x - a_width, g_center.y, g_center.z);
          //y+ zy maximum
          Vector3d a_max = new Vector3d(b1.x, b1.y + 1000, b1.z);
          //y- zy maximum
          Vector3d a_min = new Vector3d(b1.x, b1.y - 1000, b1.z);
          //z+ xz maximum
          Vector3d b_max = new Vector3d(b1.x, b1.y, b1.z + 1000);
          //z- xz maximum
          Vector3d b_min = new Vector3d(b1.x, b1.y, b1.z - 1000);

          //Get the intersections
          int zyb1max = MeshUtil.FindAllIntersections(model, b1, a_max, ref yxmax);
          int zyb1min = MeshUtil.FindAllIntersections(model, b1, a_min, ref yxmin);
          int zzb1max = MeshUtil.FindAllIntersections(model, b1, b_max, ref yzmax);
          int zzb1min = MeshUtil.FindAllIntersections(model, b1, b_min, ref yzmin);

          a_max = new Vector3d(b2.x, b2.y + 1000, b2.z);
          a_min = new Vector3d(b2.x, b2.y - 1000, b2.z);
          b_max = new Vector3d(b2.x, b2.y, b2.z + 1000);
          b_min = new Vector3d(b2.x, b2.y, b2.z - 1000);

          int zyb2max = MeshUtil.FindAllIntersections(model, b2, a_max, ref xxmax);
          int zyb2min = MeshUtil.FindAllIntersections(model, b2, a_min, ref xxmin);
          int zzb2max = MeshUtil.FindAllIntersections(model, b2, b_max, ref xzmax);
          int zzb2min = MeshUtil.FindAllIntersections(model, b2, b_min, ref xzmin);

          // The same sum-of-6 test as axis 1, with b1 checked first.
          if ((zyb1max + zyb1min + zzb1max + zzb1min == 6) ||
            (zyb2max + zyb2min + zzb2max + zzb2min == 6)
            )
          {
            if (zyb1max + zyb1min + zzb1max + zzb1min == 6)
            {
              toothPosition = 1;
              // Here the y rays play the part the x rays had in axis 1.
              if (zyb1max + zyb1min == 2)
              {
                if (zyb1max == 0)
                {
                  y = -1; x = 1;
                }
                else
                {
                  y = 1; x = 1;
                }
                internal_width = minimal_distance(yzmax, yzmin, ref ct11, ref ct12);
              }
              else
              {
                if (zzb1max == 0)
                {
                  z = -1; x = 1;
                }
                else
                {
                  z = 1; x = 1;
                }
                internal_width = minimal_distance(yxmax, yxmin, ref ct11, ref ct12);
              }
            }
            else
            {
              toothPosition = 2;
              if (zyb2max + zyb2min == 2)
              {
                if (zyb2max == 0)
                {
                  y = -1; x = -1;
                }
                else
                {
                  y = 1; x = -1;
                }
                internal_width = minimal_distance(xzmax, xzmin, ref ct11, ref ct12);

              }
              else
              {
                if (zzb2max == 0)
                {
                  z = -1; x = -1;
                }
                else
                {
                  z = 1; x = -1;
                }
                internal_width = minimal_distance(xxmax, xxmin, ref ct11, ref ct12);
              }
            }
          }
          else
          {
            mesh_ok = false;
          }
          break;
        // Axis 2: probes sit 0.4 inside the ±z faces and their rays reach only 50 units along ±x
        // and ±y, so hits farther than 50 from a probe are not counted.
        default: // (xz) plane
                 //y = -1 y = 1  z = -1 z = 1 respect to center
          double c_width = box.Depth / 2 - 0.4;
          Vector3d v1 = new Vector3d(g_center.x, g_center.y, g_center.z + c_width);
          Vector3d v2 = new Vector3d(g_center.x, g_center.y, g_center.z - c_width);
          //x+ xz maximum
          Vector3d c_max = new Vector3d(v1.x + 50, v1.y, v1.z);
          //x- xz maximum
          Vector3d c_min = new Vector3d(v1.x - 50, v1.y, v1.z);
          //y+ maximum
          Vector3d x_max = new Vector3d(v1.x, v1.y + 50, v1.z);
          //y- xz maximum
          Vector3d x_min = new Vector3d(v1.x, v1.y - 50, v1.z);

          //Get the intersections
          int xzv1max = MeshUtil.FindAllIntersections(model, v1, c_max, ref yxmax);
          int xzv1min = MeshUtil.FindAllIntersections(model, v1, c_min, ref yxmin);
          int xzv1aymax = MeshUtil.FindAllIntersections(model, v1, x_max, ref yzmax);
          int xzv1amin = MeshUtil.FindAllIntersections(model, v1, x_min, ref yzmin);

          c_max = new Vector3d(v2.x + 50, v2.y, v2.z);
          c_min = new Vector3d(v2.x - 50, v2.y, v2.z);
          x_max = new Vector3d(v2.x, v2.y + 50, v2.z);
          x_min = new Vector3d(v2.x, v2.y - 50, v2.z);

          int xzv2max = MeshUtil.FindAllIntersections(model, v2, c_max, ref xxmax);
          int xzv2min = MeshUtil.FindAllIntersections(model, v2, c_min, ref xxmin);
          int xzv2aymax = MeshUtil.FindAllIntersections(model, v2, x_max, ref xzmax);
          int xzv2amin = MeshUtil.FindAllIntersections(model, v2, x_min, ref xzmin);

          // z is +1 for the v1 probe and -1 for v2; the other nonzero offset comes from the empty
          // ray direction as in the other two cases.
          if ((xzv1max + xzv1min + xzv1aymax + xzv1amin == 6) ||
            (xzv2max + xzv2min + xzv2aymax + xzv2amin == 6)
            )
          {
            if (xzv1max + xzv1min + xzv1aymax + xzv1amin == 6)
            {
              toothPosition = 1;
              if (xzv1max + xzv1min == 2)
              {
                if (xzv1max == 0)
                {
                  x = -1; z = 1;
                }
                else
                {
                  x = 1; z = 1;
                }
                internal_width = minimal_distance(yzmax, yzmin, ref ct11, ref ct12);
              }
              else
              {
                if (xzv1aymax == 0)
                {
                  y = -1; z = 1;
                }
                else
                {
                  y = 1; z = 1;
                }
                internal_width = minimal_distance(yxmax, yxmin, ref ct11, ref ct12);
              }
            }
            else
            {
              toothPosition = 2;
              if (xzv2max + xzv2min == 2)
              {
                if (xzv2max == 0)
                {
                  x = -1; z = -1;
                }
                else
                {
                  x = 1; z = -1;
                }
                internal_width = minimal_distance(xzmax, xzmin, ref ct11, ref ct12);

              }
              else
              {
                if (xzv2aymax == 0)
                {
                  y = -1; z = -1;
                }
                else
                {
                  y = 1; z = -1;
                }
                internal_width = minimal_distance(xxmax, xxmin, ref ct11, ref ct12);
              }
            }
          }
          else
          {
            mesh_ok = false;
          }
          break;
      }
      // True means one probe matched and the ref outputs hold its offsets and width.
      return mesh_ok;
    }
    /// <summary>
    /// Method that calculates the middle position of a teeth and return if the position was founded
    /// </summary>
    /// <returns>the middle position of a mesh, and the teeth position</returns>
    public bool _GetMeshPosition()
    {
      // Same probe geometry as GetMeshPosition, but the results go to x_pos, y_pos, z_pos, axis,
      // width and toothPosition, and a probe is accepted by check_count: one ray direction with no
      // hits and the other three with at least two each.
      AxisAlignedBox3d box; // Variable for the bounding box
      if (boundingBoxState != BBState.NullValue)
      {
        box = modelBoundingBox;
      }
      else
      {
        box = GetBoundingBox();
        boundingBoxState = BBState.Computed;
      }
      Vector3d g_center = box.Center; // Center of the bounding box;
      Vector3d ct11, ct12;
      ct11 = new Vector3d();
      ct12 = new Vector3d();
      // Clearing the offsets first is what lets later code test x_pos == 0 (or y_pos, z_pos) to
      // learn which side coordinate the match did not set.
      x_pos = 0; y_pos = 0; z_pos = 0;
      bool mesh_ok = true;
      // Variables for the intersections of the rays casted from the first point
      // first direction + and - 
      List<Vector3d> yxmax = new List<Vector3d>();
      List<Vector3d> yxmin = new List<Vector3d>();
      // second direction + and -
      List<Vector3d> yzmax = new List<Vector3d>();
      List<Vector3d> yzmin = new List<Vector3d>();
      // Variables for the intersections of the rays casted from the second point
      // first direction + and -
      List<Vector3d> xxmax = new List<Vector3d>();
      List<Vector3d> xxmin = new List<Vector3d>();
      // second direction + and -
      List<Vector3d> xzmax = new List<Vector3d>();
      List<Vector3d> xzmin = new List<Vector3d>();
      // direction without intersections, see check_count
      int tip = -1;
      // Variable for the minimal distance 
      double min_dist = double.MaxValue;

      // Switch by axis where move on
      if (box.MinDim == box.Width) // This means move on width, so the cut ocurs on (xy)
        axis = 0;
      else if (box.MinDim == box.Height)
        axis = 1;
      else
        axis = 2;
      // The axis is picked from the thinnest side as in GetMeshPosition, but here it is the axis
      // property, which the cutting, text, base and rotation methods read; it is written even when
      // no probe matches.
      switch (axis)
      {
        case 1: //(xy) plane
                //x = -1 x = 1  z = -1 z = 1 respect to center
          double height = box.Height / 2 - 0.25;
          Vector3d c1 = new Vector3d(g_center.x, g_center.y + height, g_center.z);
          Vector3d c2 = new Vector3d(g_center.x, g_center.y - height, g_center.z);
          //x+ xy maximum
          Vector3d max1 = new Vector3d(c1.x + 1000, c1.y, c1.z);
          //x- xy maximum
          Vector3d min1 = new Vector3d(c1.x - 1000, c1.y, c1.z);
          //z+ yz maximum
          Vector3d a_max1 = new Vector3d(c1.x, c1.y, c1.z + 1000);
          //z- yz maximum
          Vector3d a_min1 = new Vector3d(c1.x, c1.y, c1.z - 1000);

          // Now with C2
          //x+ xy maximum
          Vector3d max2 = new Vector3d(c2.x + 1000, c2.y, c2.z);
          //x- xy maximum
          Vector3d min2 = new Vector3d(c2.x - 1000, c2.y, c2.z);
          //z+ yz 
          Vector3d a_max2 = new Vector3d(c2.x, c2.y, c2.z + 1000);
          //z- yz maximum
          Vector3d a_min2 = new Vector3d(c2.x, c2.y, c2.z - 1000);

          //Get the intersections
          int yxc1max = MeshUtil.FindAllIntersections(model, c1, max1, ref yxmax); //Intersection xy-ymax
          int yxc1min = MeshUtil.FindAllIntersections(model, c1, min1, ref yxmin); //Intersection xy-xmin
          int yzc1max = MeshUtil.FindAllIntersections(model, c1, a_max1, ref yzmax); //Intersection (zy)-zmax
          int yzc1min = MeshUtil.FindAllIntersections(model, c1, a_min1, ref yzmin); //Intersection (zy)-zmin

          max2 = new Vector3d(c2.x + 1000, c2.y, c2.z);
          min2 = new Vector3d(c2.x - 1000, c2.y, c2.z);
          a_max2 = new Vector3d(c2.x, c2.y, c2.z + 1000);
          a_min2 = new Vector3d(c2.x, c2.y, c2.z - 1000);

          //Get the intersections
          int yxc2max = MeshUtil.FindAllIntersections(model, c2, max2, ref xxmax);
          int yxc2min = MeshUtil.FindAllIntersections(model, c2, min2, ref xxmin);
          int yzc2max = MeshUtil.FindAllIntersections(model, c2, a_max2, ref xzmax);
          int yzc2min = MeshUtil.FindAllIntersections(model, c2, a_min2, ref xzmin);

          // check_count is stricter in one way and looser in another than the sum test: counts 0,
          // 2, 2, 2 pass both, 1, 1, 2, 2 pass only the sum test, 0, 3, 2, 2 pass only
          // check_count. The or short-circuits, so the second probe is checked only after the
          // first fails, and that call leaves its direction in tip.
          if (check_count(yxc1max, yxc1min, yzc1max, yzc1min, ref tip) ||
            check_count(yxc2max, yxc2min, yzc2max, yzc2min, ref tip)
            )
          {
            // Calling check_count again on the first probe either sets tip to the same value or
            // returns false without touching it, so in the else branch tip still holds the second
            // probe's direction.
            if (check_count(yxc1max, yxc1min, yzc1max, yzc1min, ref tip))
            {
              toothPosition = 1;
              // tip names the empty direction: 1 is +x, 2 is -x, 3 is +z, 4 is -z. The offset on
              // that axis is -1 when its positive ray was empty and +1 when its negative ray was,
              // y_pos is +1 for the upper probe, and width is the gap across the pair of
              // directions perpendicular to the empty one.
              switch (tip)
              {
                case 1:
                  x_pos = -1; y_pos = 1;
                  this.width = minimal_distance(yzmax, yzmin, ref ct11, ref ct12);
                  break;
                case 2:
                  x_pos = 1; y_pos = 1;
                  this.width = minimal_distance(yzmax, yzmin, ref ct11, ref ct12);
                  break;
                case 3:
                  z_pos = -1; y_pos = 1;
                  this.width = minimal_distance(yxmax, yxmin, ref ct11, ref ct12);
                  break;
                case 4:
                  z_pos = 1; y_pos = 1;
                  this.width = minimal_distance(yxmax, yxmin, ref ct11, ref ct12);
                  break;
              }
            }
            else
            {
              // The lower probe c2 matched: y_pos becomes -1 and the widths use the xx and xz
              // lists filled from c2.
              toothPosition = 2;
              switch (tip)
              {
                case 1:
                  x_pos = -1; y_pos = -1;
                  this.width = minimal_distance(xzmax, xzmin, ref ct11, ref ct12);
                  break;
                case 2:
                  x_pos = 1; y_pos = -1;
                  this.width = minimal_distance(xzmax, xzmin, ref ct11, ref ct12);
                  break;
                case 3:
                  z_pos = -1; y_pos = -1;
                  this.width = minimal_distance(xxmax, xxmin, ref ct11, ref ct12);
                  break;
                case 4:
                  z_pos = 1; y_pos = -1;
                  this.width = minimal_distance(xxmax, xxmin, ref ct11, ref ct12);
                  break;
              }
            }
          }
          else
          {
            mesh_ok = false;
          }
          break;
        case 0: // (zy) plane
                //y = -1 y = 1  z = -1 z = 1 respect to center
          double a_width = box.Width / 2 - 0.25;
          // b1 and b2 sit 0.25 inside the ±x faces; tips 1 and 2 refer to +y and -y, tips 3 and 4
          // to +z and -z, and x_pos is +1 for b1 and -1 for b2.
          Vector3d b1 = new Vector3d(g_center.x + a_width, g_center.y, g_center.z);
          Vector3d b2 = new Vector3d(g_center.x - a_width, g_center.y, g_center.z);
          //y+ zy maximum
          Vector3d a_max = new Vector3d(b1.x, b1.y + 1000, b1.z);
          //y- zy maximum
          Vector3d a_min = new Vector3d(b1.x, b1.y - 1000, b1.z);
          //z+ xz maximum
          Vector3d b_max = new Vector3d(b1.x, b1.y, b1.z + 1000);
          //z- xz maximum
          Vector3d b_min = new Vector3d(b1.x, b1.y, b1.z - 1000);

          //Get the intersections
          int zyb1max = MeshUtil.FindAllIntersections(model, b1, a_max, ref yxmax);
          int zyb1min = MeshUtil.FindAllIntersections(model, b1, a_min, ref yxmin);
          int zzb1max = MeshUtil.FindAllIntersections(model, b1, b_max, ref yzmax);
          int zzb1min = MeshUtil.FindAllIntersections(model, b1, b_min, ref yzmin);

          a_max = new Vector3d(b2.x, b2.y + 1000, b2.z);
          a_min = new Vector3d(b2.x, b2.y - 1000, b2.z);
          b_max = new Vector3d(b2.x, b2.y, b2.z + 1000);
          b_min = new Vector3d(b2.x, b2.y, b2.z - 1000);

          int zyb2max = MeshUtil.FindAllIntersections(model, b2, a_max, ref xxmax);
          int zyb2min = MeshUtil.FindAllIntersections(model, b2, a_min, ref xxmin);
          int zzb2max = MeshUtil.FindAllIntersections(model, b2, b_max, ref xzmax);
          int zzb2min = MeshUtil.FindAllIntersections(model, b2, b_min, ref xzmin);

          if (check_count(zyb1max, zyb1min, zzb1max, zzb1min, ref tip) ||
            check_count(zyb2max, zyb2min, zzb2max, zzb2min, ref tip)
            )
          {
            if (check_count(zyb1max, zyb1min, zzb1max, zzb1min, ref tip))
            {
              toothPosition = 1;
              switch (tip)
              {
                case 1:
                  y_pos = -1; x_pos = 1;
                  this.width = minimal_distance(yzmax, yzmin, ref ct11, ref ct12);
                  break;
                case 2:
                  y_pos = 1; x_pos = 1;
                  this.width = minimal_distance(yzmax, yzmin, ref ct11, ref ct12);
                  break;
                case 3:
                  z_pos = -1; x_pos = 1;
                  this.width = minimal_distance(yxmax, yxmin, ref ct11, ref ct12);
                  break;
                case 4:
                  z_pos = 1; x_pos = 1;
                  this.width = minimal_distance(yxmax, yxmin, ref ct11, ref ct12);
                  break;
              }
            }
            else
            {
              toothPosition = 2;
              switch (tip)
              {
                case 1:
                  y_pos = -1; x_pos = -1;
                  this.width = minimal_distance(xzmax, xzmin, ref ct11, ref ct12);
                  break;
                case 2:
                  y_pos = 1; x_pos = -1;
                  this.width = minimal_distance(xzmax, xzmin, ref ct11, ref ct12);
                  break;
                case 3:
                  z_pos = -1; x_pos = -1;
                  this.width = minimal_distance(xxmax, xxmin, ref ct11, ref ct12);
                  break;
                case 4:
                  z_pos = 1; x_pos = -1;
                  this.width = minimal_distance(xxmax, xxmin, ref ct11, ref ct12);
                  break;
              }
            }
          }
          else
          {
            mesh_ok = false;
          }
          break;
        default: // (xz) plane
                 //y = -1 y = 1  z = -1 z = 1 respect to center
          double c_width = box.Depth / 2 - 0.4;
          // Probes sit 0.4 inside the ±z faces with 50-unit rays along ±x (tips 1 and 2) and ±y
          // (tips 3 and 4); z_pos is +1 for v1 and -1 for v2.
          Vector3d v1 = new Vector3d(g_center.x, g_center.y, g_center.z + c_width);
          Vector3d v2 = new Vector3d(g_center.x, g_center.y, g_center.z - c_width);
          //x+ xz maximum
          Vector3d c_max = new Vector3d(v1.x + 50, v1.y, v1.z);
          //x- xz maximum
          Vector3d c_min = new Vector3d(v1.x - 50, v1.y, v1.z);
          //y+ maximum
          Vector3d x_max = new Vector3d(v1.x, v1.y + 50, v1.z);
          //y- xz maximum
          Vector3d x_min = new Vector3d(v1.x, v1.y - 50, v1.z);

          //Get the intersections
          int xzv1max = MeshUtil.FindAllIntersections(model, v1, c_max, ref yxmax);
          int xzv1min = MeshUtil.FindAllIntersections(model, v1, c_min, ref yxmin);
          int xzv1aymax = MeshUtil.FindAllIntersections(model, v1, x_max, ref yzmax);
          int xzv1amin = MeshUtil.FindAllIntersections(model, v1, x_min, ref yzmin);

          c_max = new Vector3d(v2.x + 50, v2.y, v2.z);
          c_min = new Vector3d(v2.x - 50, v2.y, v2.z);
          x_max = new Vector3d(v2.x, v2.y + 50, v2.z);
          x_min = new Vector3d(v2.x, v2.y - 50, v2.z);

          int xzv2max = MeshUtil.FindAllIntersections(model, v2, c_max, ref xxmax);
          int xzv2min = MeshUtil.FindAllIntersections(model, v2, c_min, ref xxmin);
          int xzv2aymax = MeshUtil.FindAllIntersections(model, v2, x_max, ref xzmax);
          int xzv2amin = MeshUtil.FindAllIntersections(model, v2, x_min, ref xzmin);

          if (check_count(xzv1max, xzv1min, xzv1aymax, xzv1amin, ref tip) ||
            check_count(xzv2max, xzv2min, xzv2aymax, xzv2amin, ref tip)
            )
          {
            if (check_count(xzv1max, xzv1min, xzv1aymax, xzv1amin, ref tip))
            {
              toothPosition = 1;
              switch (tip)
              {
                case 1:
                  x_pos = -1; z_pos = 1;
                  this.width = minimal_distance(yzmax, yzmin, ref ct11, ref ct12);
                  break;
                case 2:
                  x_pos = 1; z_pos = 1;
                  this.width = minimal_distance(yzmax, yzmin, ref ct11, ref ct12);
                  break;
                case 3:
                  y_pos = -1; z_pos = 1;
                  this.width = minimal_distance(yxmax, yxmin, ref ct11, ref ct12);
                  break;
                case 4:
                  y_pos = 1; z_pos = 1;
                  this.width = minimal_distance(yxmax, yxmin, ref ct11, ref ct12);
                  break;
              }
            }
            else
            {
              toothPosition = 2;
              switch (tip)
              {
                case 1:
                  x_pos = -1; z_pos = -1;
                  this.width = minimal_distance(xzmax, xzmin, ref ct11, ref ct12);
                  break;
                case 2:
                  x_pos = 1; z_pos = -1;
                  this.width = minimal_distance(xzmax, xzmin, ref ct11, ref ct12);
                  break;
                case 3:
                  y_pos = -1; z_pos = -1;
                  this.width = minimal_distance(xxmax, xxmin, ref ct11, ref ct12);
                  break;
                case 4:
                  y_pos = 1; z_pos = -1;
                  this.width = minimal_distance(xxmax, xxmin, ref ct11, ref ct12);
                  break;
              }
            }
          }
          else
          {
            mesh_ok = false;
          }
          break;
      }
      // When false, axis has still been updated and the offsets are 0; the callers in this class
      // store the result in position_founded.
      return mesh_ok;
    }
    /// <summary>
    /// Method that calculates a cutter plane. It creates a cutter plane at the any axis with respect to 
    /// the lowest middle point.
    /// </summary>
    /// <param name="pl">Plane where the cut ocurs</param>
    /// <returns>if the model has already a well defined mesh position</returns>
    public bool _GetCutterPlane(ref Plane3d pl)
    {
      // Builds a plane perpendicular to the current axis, set into the mesh from its base face by
      // the measured base thickness less 0.5; pl is left untouched when false is returned.
      AxisAlignedBox3d box;
      if (boundingBoxState != BBState.NullValue)
      {
        box = modelBoundingBox;
      }
      else
      {
        box = GetBoundingBox();
        boundingBoxState = BBState.Computed;
      }
      // A position found earlier is reused as is; the search runs again only while none is known.
      if (!position_founded) position_founded = _GetMeshPosition();
      if (position_founded)
      {

        Vector3d max, move, move2;
        // ComputeBaseThickness returns -1 when no probe ray met the mesh twice within its range.
        double thick = ComputeBaseThickness(x_pos, y_pos, z_pos, axis);
        // Without a measured base thickness no plane is built and false is returned.
        if (thick < 0) return false;
        switch (axis)
        {
          case 1: // (xy) plane
            // The plane sits 0.5 below the measured base thickness, taken from the base face, so
            // the cut stays inside the base.
            thick = thick - 0.5;
            // y_pos -1 puts the base at Min.y, so the plane lies thick above it, otherwise thick
            // below Max.y: with Min.y 0 and a measured thickness of 3 the plane lies at y = 2.5.
            max = new Vector3d(box.Min.x, y_pos == -1 ? box.Min.y + thick : box.Max.y - thick, box.Min.z);
            move = new Vector3d(max.x + 0.5, max.y, max.z);
            // The two extra points step 0.5 along x and z, so the three points span a plane whose
            // normal lies along y.
            move2 = new Vector3d(max.x, max.y, max.z + 0.5);
            pl = new Plane3d(max, move, move2);
            break;
          case 0: // (zy) plane
            thick = thick - 0.5;
            // Axis 0 uses x_pos to choose the Min.x or Max.x face and spans the plane along y and
            // z.
            max = new Vector3d(x_pos == -1 ? box.Min.x + thick : box.Max.x - thick, box.Min.y, box.Min.z);
            move = new Vector3d(max.x, max.y + 0.5, max.z);
            move2 = new Vector3d(max.x, max.y, max.z + 0.5);
            pl = new Plane3d(max, move, move2);
            break;
          default: // (xz) plane
            thick = thick - 0.5;
            // Axis 2 uses z_pos to choose the Min.z or Max.z face and spans the plane along x and
            // y.
            max = new Vector3d(box.Min.x, box.Min.y, z_pos == -1 ? box.Min.z + thick : box.Max.z - thick);
            move = new Vector3d(max.x + 0.5, max.y, max.z);
            move2 = new Vector3d(max.x, max.y + 0.5, max.z);
            pl = new Plane3d(max, move, move2);
            break;
        }
      }
      // False when no position was found; the missing-thickness case has already returned false
      // above.
      return position_founded;
    }
    /// <summary>
    /// This method computes the base thickness of the mesh. It is used in _GetCutter
    /// Plane method
    /// </summary>
    /// <param name="x">x position of the mesh</param>
    /// <param name="y">y position of the mesh</param>
    /// <param name="z">z position of the mesh</param>
    /// <param name="axis">mesh axis</param>
    /// <returns>The base thickness</returns>
    private double ComputeBaseThickness(int x, int y, int z, int axis)
    {
      // Marches a ray parallel to the axis through the base, starting just outside the base face,
      // and returns the distance from that face to the second-nearest hit, or -1 when no ray meets
      // the mesh twice.
      AxisAlignedBox3d box;
      if (boundingBoxState != BBState.NullValue)
      {
        box = modelBoundingBox;
      }
      else
      {
        box = GetBoundingBox();
        boundingBoxState = BBState.Computed;
      }
      // begin is both the initial inset of the ray from a side face and the growing step of the
      // march: the ray starts 0.2 in, then moves 0.3, 0.4, 0.5 and so on, so after three misses it
      // is 0.2 + 0.3 + 0.4 + 0.5 = 1.4 in; the march stops once begin passes 10, after about 98
      // steps.
      double begin = 0.2;
      Vector3d start;
      Vector3d end;
      bool finished = false;
      double back = -1.0;
      List<Vector3d> p = new List<Vector3d>();
      switch (axis)
      {
        case 1: // (xy) plane
          double a, y_min, division;
          // For axis 1 the ray runs along y: if x is 0 it sits at the box's center x and near the
          // z face named by z, otherwise near the x face named by x at the center z.
          a = x == 0 ? box.Center.x : box.Center.z;
          // The ray starts 0.2 beyond the base face picked by y and reaches 1000 units back
          // through the mesh.
          division = y == -1 ? box.Min.y - 0.2 : box.Max.y + 0.2;
          y_min = y == -1 ? division + 1000 : division - 1000;
          // between_minmax is the base face itself; each hit's distance to it is measured along y
          // by replacing the hit's y with it.
          double between_minmax = y == -1 ? box.Min.y : box.Max.y;
          double @min = x == -1 ? box.Min.x + begin : box.Max.x - begin;
          double @max = z == -1 ? box.Min.z + begin : box.Max.z - begin;
          start = x == 0 ? new Vector3d(a, division, max) : new Vector3d(@min, division, a);
          end = new Vector3d(start.x, y_min, start.z);
          while (!finished)
          {
            p.Clear();
            int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
            // At least two hits are needed; after sorting, index 1 is the second-nearest hit to
            // the base face, taken as the base thickness.
            if (pinters >= 2)
            {
              List<double> p2 = new List<double>();
              foreach (Vector3d vp in p)
              {
                Vector3d new_p = new Vector3d(vp.x, between_minmax, vp.z);
                p2.Add(new_p.Distance(vp));
              }
              p2.Sort();
              finished = true;
              back = p2[1];
            }
            begin += 0.1;
            // The ray shifts from the chosen side face toward the middle: for z = -1 start.z grows
            // by begin, for z = 1 it shrinks.
            if (x == 0)
            {
              start.z = start.z - z * begin;
              end.z = start.z;
            }
            else
            {
              start.x = start.x - x * begin;
              end.x = start.x;
            }
            // Past begin 10 the march gives up, leaving back at -1 unless a hit pair was found.
            if (begin > 10)
            {
              finished = true;

            }
          }
          break;
        case 0: // (zy) plane
          // For axis 0 the ray runs along x from 0.2 beyond the base face chosen by x; division
          // here holds the coordinate across the ray, center y when y is 0 and center z otherwise.
          division = y == 0 ? box.Center.y : box.Center.z;
          double b = x == -1 ? box.Min.x - 0.2 : box.Max.x + 0.2;
          double _x_min = x == -1 ? b + 1000 : b - 1000;
          // Here the base face is chosen by the x sign, matching the ray that runs along x.
          double _between_minmax = x == -1 ? box.Min.x : box.Max.x;
          @max = y == -1 ? box.Min.y + begin : box.Max.y - begin;
          @min = z == -1 ? box.Min.z + begin : box.Max.z - begin;
          // If y is 0 the ray sits at center y near the z face named by z; otherwise near the y
          // face named by y at center z.
          start = y == 0 ? new Vector3d(b, division, @min) : new Vector3d(b, @max, division);
          end = new Vector3d(_x_min, start.y, start.z);
          while (!finished)
          {
            p.Clear();
            int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
            if (pinters >= 2)
            {
              List<double> p2 = new List<double>();
              foreach (Vector3d vp in p)
              {
                Vector3d new_p = new Vector3d(_between_minmax, vp.y, vp.z);
                p2.Add(new_p.Distance(vp));
              }
              p2.Sort();
              finished = true;
              back = p2[1];
            }
            begin += 0.1;
            // The march moves along z when y is 0 and along y otherwise, each time away from the
            // side face.
            if (y == 0)
            {
              start.z = start.z - z * begin;
              end.z = start.z;
            }
            else
            {
              start.y = start.y - y * begin;
              end.y = start.y;
            }
            if (begin > 10)
            {
              finished = true;
            }
          }
          break;
        default: // (xz) plane
          // For axis 2 the ray runs along z and planefixed is the base face the distances are
          // measured from; the ray sits at center x near the y face, or near the x face at center
          // y.
          a = x == 0 ? box.Center.x : box.Center.y;
          @max = z == -1 ? box.Min.z - 0.2 : box.Max.z + 0.2;
          double z_min = z == -1 ? @max + 1000 : @max - 1000;
          double planefixed = z == -1 ? box.Min.z : box.Max.z;
          @min = y == -1 ? box.Min.y + begin : box.Max.y - begin;
          double f_min = x == -1 ? box.Min.x + begin : box.Max.x - begin;
          start = x == 0 ? new Vector3d(a, @min, @max) : new Vector3d(f_min, a, @max);
          end = new Vector3d(start.x, start.y, z_min);
          while (!finished)
          {
            p.Clear();
            int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
            if (pinters >= 2)
            {
              List<double> p2 = new List<double>();
              foreach (Vector3d vp in p)
              {
                Vector3d new_p = new Vector3d(vp.x, vp.y, planefixed);
                p2.Add(new_p.Distance(vp));
              }
              p2.Sort();
              finished = true;
              back = p2[1];
            }
            begin += 0.1;
            // The march moves along y when x is 0, else along x.
            if (x == 0)
            {
              start.y = start.y - y * begin;
              end.y = start.y;
            }
            else
            {
              start.x = start.x - x * begin;
              end.x = start.x;
            }
            if (begin > 10)
            {
              finished = true;
            }
          }
          break;
      }
      // Zero or negative distances are reported as -1, which _GetCutterPlane treats as no
      // thickness.
      return back > 0 ? back : -1;
    }
    /// <summary>
    /// This method calculates a cutter plane depending on the mesh determinated
    /// position (x,y,z,axis).
    /// DEPRECATED use _GetCutterPlane
    /// </summary>
    /// <param name="pl">Plane to calculate</param>
    /// <param name="axis">axis where the plane cut was done</param>
    /// <returns>if the plane was calculated</returns>
    [Obsolete("Deprecated, instead use _GetCutterPlane method")]
    public bool GetCutterPlane(ref Plane3d pl, ref int axis)
    {
      // Older plane search: it repeats the sum-of-6 probe of GetMeshPosition and marches its own
      // rays to measure how far in from the base the plane goes.
      AxisAlignedBox3d box;
      if (boundingBoxState != BBState.NullValue)
      {
        box = modelBoundingBox;
      }
      else
      {
        box = GetBoundingBox();
        boundingBoxState = BBState.Computed;
      }
      Vector3d g_center = box.Center; // Center of the bounding box
      Vector3d mid1, mid2, mid3;
      bool result = true;
      bool finished = false;
      double back = 0;
      double begin = 0.2;
      Vector3d start;
      Vector3d end;
      // One list p receives every probe's hits, so only the returned counts are used from the
      // probe rays; the march loops clear it before each cast.
      List<Vector3d> p = new List<Vector3d>();
      // axis here is the ref parameter, so the choice reaches the caller and not the property;
      // toothPosition, though, is written to the field.
      if (box.MinDim == box.Width) // This means move on width, so the cut ocurs on (xy)
        axis = 0;
      else if (box.MinDim == box.Height)
        axis = 1;
      else
        axis = 2;
      switch (axis)
      {
        case 1: // (xy) plane
          // Probe points and rays match the axis 1 case of GetMeshPosition.
          double height = box.Height / 2 - 0.25;
          Vector3d c1 = new Vector3d(g_center.x, g_center.y + height, g_center.z);
          Vector3d c2 = new Vector3d(g_center.x, g_center.y - height, g_center.z);
          Vector3d max1 = new Vector3d(c1.x + 1000, c1.y, c1.z);
          Vector3d min1 = new Vector3d(c1.x - 1000, c1.y, c1.z);
          Vector3d a_max1 = new Vector3d(c1.x, c1.y, c1.z + 1000);
          Vector3d a_min1 = new Vector3d(c1.x, c1.y, c1.z - 1000);
          int xc1max = MeshUtil.FindAllIntersections(model, c1, max1, ref p);
          int xc1min = MeshUtil.FindAllIntersections(model, c1, min1, ref p);
          int zc1max = MeshUtil.FindAllIntersections(model, c1, a_max1, ref p);
          int zc1min = MeshUtil.FindAllIntersections(model, c1, a_min1, ref p);
          max1 = new Vector3d(c2.x + 1000, c2.y, c2.z);
          min1 = new Vector3d(c2.x - 1000, c2.y, c2.z);
          a_max1 = new Vector3d(c2.x, c2.y, c2.z + 1000);
          a_min1 = new Vector3d(c2.x, c2.y, c2.z - 1000);
          int xc2max = MeshUtil.FindAllIntersections(model, c2, max1, ref p);
          int xc2min = MeshUtil.FindAllIntersections(model, c2, min1, ref p);
          int zc2max = MeshUtil.FindAllIntersections(model, c2, a_max1, ref p);
          int zc2min = MeshUtil.FindAllIntersections(model, c2, a_min1, ref p);
          // Sum-of-6 acceptance as in GetMeshPosition; the upper probe measures down from Max.y
          // and the lower one up from Min.y.
          if (xc1max + xc1min + zc1max + zc1min == 6 || xc2max + xc2min + zc2max + zc2min == 6)
          {
            if (xc1max + xc1min + zc1max + zc1min == 6)
            {
              toothPosition = 1;
              if (xc1max + xc1min == 2)
              {
                // If +x was empty the ray starts begin inside Min.x (Max.x - Width) at mid-depth
                // and steps toward +x; otherwise it starts begin inside Max.x and steps toward -x.
                if (xc1max == 0)
                {
                  start = new Vector3d(box.Max.x - box.Width + begin, box.Max.y + 0.2, box.Max.z - box.Depth / 2);
                  end = new Vector3d(start.x, start.y - 1000, start.z);
                  // Each loop ends when a ray meets the mesh at least twice, or, as in
                  // _GetCutterPlane, once the step exceeds 10.
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        // Distances are taken to the Max.y face and the second smallest is kept,
                        // as in ComputeBaseThickness.
                        Vector3d new_p = new Vector3d(vp.x, box.Max.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    // The step grows with begin, so the ray moves 0.3, then 0.4, and so on.
                    start.x += begin;
                    end.x = start.x;
                  }
                }
                else
                {
                  start = new Vector3d(box.Max.x - begin, box.Max.y + 0.2, box.Max.z - box.Depth / 2);
                  end = new Vector3d(start.x, start.y - 1000, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, box.Max.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.x -= begin;
                    end.x = start.x;
                  }
                }
              }
              else
              {
                // When the z rays carry the 2 hits, the ray starts at mid-width near a z face
                // instead: the Min.z side if +z was empty, the Max.z side otherwise.
                if (zc1max == 0)
                {
                  start = new Vector3d(box.Max.x - box.Width / 2, box.Max.y + 0.2, box.Max.z - box.Depth + begin);
                  end = new Vector3d(start.x, start.y - 1000, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, box.Max.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.z += begin;
                    end.z = start.z;
                  }
                }
                else
                {
                  start = new Vector3d(box.Max.x - box.Width / 2, box.Max.y + 0.2, box.Max.z - begin);
                  end = new Vector3d(start.x, start.y - 1000, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, box.Max.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.z -= begin;
                    end.z = start.z;
                  }
                }
              }
            }
            else
            {
              // The lower probe measures upward: its rays start 0.2 below Min.y, run 1000 up, and
              // distances are taken to Min.y.
              toothPosition = 2;
              if (xc2max + xc2min == 2)
              {
                if (xc2max == 0)
                {
                  start = new Vector3d(box.Min.x + begin, box.Min.y - 0.2, box.Min.z + box.Depth / 2);
                  end = new Vector3d(start.x, start.y + 1000, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, box.Min.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.x += begin;
                    end.x = start.x;
                  }
                }
                else
                {
                  start = new Vector3d(box.Min.x + box.Width - begin, box.Min.y - 0.2, box.Min.z + box.Depth / 2);
                  end = new Vector3d(start.x, start.y + 1000, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, box.Min.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.x -= begin;
                    end.x = start.x;
                  }
                }
              }
              else
              {
                if (zc2max == 0)
                {
                  start = new Vector3d(box.Min.x + box.Width / 2, box.Min.y - 0.2, box.Min.z + begin);
                  end = new Vector3d(start.x, start.y + 1000, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, box.Min.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.z += begin;
                    end.z = start.z;
                  }
                }
                else
                {
                  start = new Vector3d(box.Min.x + box.Width / 2, box.Min.y - 0.2, box.Min.z + box.Depth - begin);
                  end = new Vector3d(start.x, start.y + 1000, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, box.Min.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.z -= begin;
                    end.z = start.z;
                  }
                }
              }
            }
            // The plane lies at box.Min.y + back - 0.5 with the two extra points spanning x and z;
            // if no ray met the mesh twice, back is still 0 and the plane sits 0.5 below Min.y.
            if (position == 0)
            {
              back -= 0.5;
              mid1 = new Vector3d(box.Min.x, box.Min.y + back, box.Min.z);
              mid2 = new Vector3d(mid1.x + 0.5, mid1.y, mid1.z);
              mid3 = new Vector3d(mid1.x, mid1.y, mid1.z + 0.5);
              pl = new Plane3d(mid1, mid2, mid3);
            }
            else
            {
              back -= 0.5;
              mid1 = new Vector3d(box.Min.x, box.Min.y + back, box.Min.z);
              mid2 = new Vector3d(mid1.x + 0.5, mid1.y, mid1.z);
              mid3 = new Vector3d(mid1.x, mid1.y, mid1.z + 0.5);
              pl = new Plane3d(mid1, mid2, mid3);
            }
          }
          else
          {
            // Neither probe matched: result is false and pl is not assigned.
            result = false;
          }
          break;
        case 0: // (zy) plane
          double a_width = box.Width / 2 - 0.25;
          // Axis 0 mirrors axis 1 with probes 0.25 inside the ±x faces and rays along ±y and ±z;
          // the marched rays then run along x from 0.2 outside Max.x or Min.x.
          Vector3d b1 = new Vector3d(g_center.x + a_width, g_center.y, g_center.z);
          Vector3d b2 = new Vector3d(g_center.x - a_width, g_center.y, g_center.z);
          Vector3d a_max = new Vector3d(b1.x, b1.y + 1000, b1.z);
          Vector3d a_min = new Vector3d(b1.x, b1.y - 1000, b1.z);
          Vector3d b_max = new Vector3d(b1.x, b1.y, b1.z + 1000);
          Vector3d b_min = new Vector3d(b1.x, b1.y, b1.z - 1000);
          int yb1max = MeshUtil.FindAllIntersections(model, b1, a_max, ref p);
          int yb1min = MeshUtil.FindAllIntersections(model, b1, a_min, ref p);
          int zb1max = MeshUtil.FindAllIntersections(model, b1, b_max, ref p);
          int zb1min = MeshUtil.FindAllIntersections(model, b1, b_min, ref p);
          a_max = new Vector3d(b2.x, b2.y + 1000, b2.z);
          a_min = new Vector3d(b2.x, b2.y - 1000, b2.z);
          b_max = new Vector3d(b2.x, b2.y, b2.z + 1000);
          b_min = new Vector3d(b2.x, b2.y, b2.z - 1000);
          int yb2max = MeshUtil.FindAllIntersections(model, b2, a_max, ref p);
          int yb2min = MeshUtil.FindAllIntersections(model, b2, a_min, ref p);
          int zb2max = MeshUtil.FindAllIntersections(model, b2, b_max, ref p);
          int zb2min = MeshUtil.FindAllIntersections(model, b2, b_min, ref p);
          if (yb1max + yb1min + zb1max + zb1min == 6 || yb2max + yb2min + zb2max + zb2min == 6)
          {
            if (yb1max + yb1min + zb1max + zb1min == 6)
            {
              toothPosition = 1;
              if (yb1max + yb1min == 2)
              {
                if (yb1max == 0)
                {
                  // If +y was empty the ray starts begin above Min.y (Max.y - Height) and steps
                  // toward +y, measuring to the Max.x face.
                  start = new Vector3d(box.Max.x + 0.2, box.Max.y - box.Height + begin, box.Max.z - box.Depth / 2);
                  end = new Vector3d(start.x - 1000, start.y, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(box.Max.x, vp.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.y += begin;
                    end.y = start.y;
                  }
                }
                else
                {
                  start = new Vector3d(box.Max.x + 0.2, box.Max.y - begin, box.Max.z - box.Depth / 2);
                  end = new Vector3d(start.x - 1000, start.y, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(box.Max.x, vp.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.y -= begin;
                    end.y = start.y;
                  }
                }
              }
              else
              {
                if (zb1max == 0)
                {
                  start = new Vector3d(box.Max.x + 0.2, box.Max.y - box.Height / 2, box.Max.z - box.Depth + begin);
                  end = new Vector3d(start.x - 1000, start.y, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(box.Max.x, vp.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.z += begin;
                    end.z = start.z;
                  }
                }
                else
                {
                  start = new Vector3d(box.Max.x + 0.2, box.Max.y - box.Height / 2, box.Max.z - begin);
                  end = new Vector3d(start.x - 1000, start.y, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(box.Max.x, vp.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.z -= begin;
                    end.z = start.z;
                  }
                }
              }
            }
            else
            {
              toothPosition = 2;
              if (yb2max + yb2min == 2)
              {
                if (yb2max == 0)
                {
                  start = new Vector3d(box.Min.x - 0.2, box.Min.y + begin, box.Min.z + box.Depth / 2);
                  end = new Vector3d(start.x + 1000, start.y, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(box.Min.x, vp.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.y += begin;
                    end.y = start.y;
                  }
                }
                else
                {
                  start = new Vector3d(box.Min.x - 0.2, box.Min.y + box.Height - begin, box.Min.z + box.Depth / 2);
                  end = new Vector3d(start.x + 1000, start.y, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(box.Min.x, vp.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.y -= begin;
                    end.y = start.y;
                  }
                }
              }
              else
              {
                if (zb2max == 0)
                {
                  start = new Vector3d(box.Min.x - 0.2, box.Min.y + box.Height / 2, box.Min.z + begin);
                  end = new Vector3d(start.x + 1000, start.y, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(box.Min.x, vp.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.z += begin;
                    end.z = start.z;
                  }
                }
                else
                {
                  start = new Vector3d(box.Min.x - 0.2, box.Min.y + box.Height / 2, box.Min.z + box.Depth - begin);
                  end = new Vector3d(start.x + 1000, start.y, start.z);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(box.Min.x, vp.y, vp.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.z -= begin;
                    end.z = start.z;
                  }
                }
              }
            }
            if (position == 0)
            {
              back -= 0.5;
              // The plane is set back - 0.5 in from Min.x and spans y and z.
              mid1 = new Vector3d(box.Min.x + back, box.Min.y, box.Min.z);
              mid2 = new Vector3d(mid1.x, mid1.y + 0.5, mid1.z);
              mid3 = new Vector3d(mid1.x, mid1.y, mid1.z + 0.5);
              pl = new Plane3d(mid1, mid2, mid3);
            }
            else
            {
              back -= 0.5;
              mid1 = new Vector3d(box.Min.x + back, box.Min.y, box.Min.z);
              mid2 = new Vector3d(mid1.x, mid1.y + 0.5, mid1.z);
              mid3 = new Vector3d(mid1.x, mid1.y, mid1.z + 0.5);
              pl = new Plane3d(mid1, mid2, mid3);
            }
          }
          else
          {
            result = false;
          }
          break;
        default: // (xz) plane
          // This axis 2 case insets its probes 0.25 from the ±z faces and uses 1000-unit rays,
          // where the two position methods use 0.4 and 50.
          double c_width = box.Depth / 2 - 0.25;
          Vector3d v1 = new Vector3d(g_center.x, g_center.y, g_center.z + c_width);
          Vector3d v2 = new Vector3d(g_center.x, g_center.y, g_center.z - c_width);
          Vector3d c_max = new Vector3d(v1.x + 1000, v1.y, v1.z);
          Vector3d c_min = new Vector3d(v1.x - 1000, v1.y, v1.z);
          Vector3d y_max = new Vector3d(v1.x, v1.y + 1000, v1.z);
          Vector3d y_min = new Vector3d(v1.x, v1.y - 1000, v1.z);
          int xv1max = MeshUtil.FindAllIntersections(model, v1, c_max, ref p);
          int xv1min = MeshUtil.FindAllIntersections(model, v1, c_min, ref p);
          int yv1max = MeshUtil.FindAllIntersections(model, v1, y_max, ref p);
          int yv1min = MeshUtil.FindAllIntersections(model, v1, y_min, ref p);
          c_max = new Vector3d(v2.x + 1000, v2.y, v2.z);
          c_min = new Vector3d(v2.x - 1000, v2.y, v2.z);
          y_max = new Vector3d(v2.x, v2.y + 1000, v2.z);
          y_min = new Vector3d(v2.x, v2.y - 1000, v2.z);
          int xv2max = MeshUtil.FindAllIntersections(model, v2, c_max, ref p);
          int xv2min = MeshUtil.FindAllIntersections(model, v2, c_min, ref p);
          int yv2max = MeshUtil.FindAllIntersections(model, v2, y_max, ref p);
          int yv2min = MeshUtil.FindAllIntersections(model, v2, y_min, ref p);
          if (xv1max + xv1min + yv1max + yv1min == 6 || xv2max + xv2min + yv2max + yv2min == 6)
          {
            if (xv1max + xv1min + yv1max + yv1min == 6)
            {
              toothPosition = 1;
              if (xv1max + xv1min == 2)
              {
                if (xv1max == 0)
                {
                  // Rays now run along z from 0.2 beyond Max.z, and distances are taken to Max.z.
                  start = new Vector3d(box.Max.x - box.Width + begin, box.Max.y - box.Height / 2, box.Max.z + 0.2);
                  end = new Vector3d(start.x, start.y, start.z - 1000);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, vp.y, box.Max.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.x += begin;
                    end.x = start.x;
                  }
                }
                else
                {
                  start = new Vector3d(box.Max.x - begin, box.Max.y - box.Height / 2, box.Max.z + 0.2);
                  end = new Vector3d(start.x, start.y, start.z - 1000);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, vp.y, box.Max.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.x -= begin;
                    end.x = start.x;
                  }
                }
              }
              else
              {
                if (yv1max == 0)
                {
                  start = new Vector3d(box.Max.x - box.Width / 2, box.Max.y - box.Height + begin, box.Max.z + 0.2);
                  end = new Vector3d(start.x, start.y, start.z - 1000);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, vp.y, box.Max.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.y += begin;
                    end.y = start.y;
                  }
                }
                else
                {
                  start = new Vector3d(box.Max.x - box.Width / 2, box.Max.y - begin, box.Max.z + 0.2);
                  end = new Vector3d(start.x, start.y, start.z - 1000);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, vp.y, box.Max.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.y -= begin;
                    end.y = start.y;
                  }
                }
              }
            }
            else
            {
              toothPosition = 2;
              if (xv2max + xv2min == 2)
              {
                if (xv2max == 0)
                {
                  // The lower probe starts its rays below Min.z and measures to Min.z.
                  start = new Vector3d(box.Min.x + begin, box.Min.y + box.Height / 2, box.Min.z - 0.2);
                  end = new Vector3d(start.x, start.y, start.z + 1000);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, vp.y, box.Min.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.x += begin;
                    end.x = start.x;
                  }
                }
                else
                {
                  start = new Vector3d(box.Min.x + box.Width - begin, box.Min.y + box.Height / 2, box.Min.z - 0.2);
                  end = new Vector3d(start.x, start.y, start.z + 1000);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, vp.y, box.Min.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.x -= begin;
                    end.x = start.x;
                  }
                }
              }
              else
              {
                if (yv2max == 0)
                {
                  start = new Vector3d(box.Min.x + box.Width / 2, box.Min.y + begin, box.Min.z - 0.1);
                  end = new Vector3d(start.x, start.y, start.z + 1000);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, vp.y, box.Min.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.y += begin;
                    end.y = start.y;
                  }
                }
                else
                {
                  start = new Vector3d(box.Min.x + box.Width / 2, box.Min.y + box.Height - begin, box.Min.z - 0.2);
                  end = new Vector3d(start.x, start.y, start.z + 1000);
                  while (!finished && begin <= 10)
                  {
                    p.Clear();
                    int pinters = MeshUtil.FindAllIntersections(model, start, end, ref p);
                    if (pinters >= 2)
                    {
                      List<double> p2 = new List<double>();
                      foreach (Vector3d vp in p)
                      {
                        Vector3d new_p = new Vector3d(vp.x, vp.y, box.Min.z);
                        p2.Add(new_p.Distance(vp));
                      }
                      p2.Sort();
                      finished = true;
                      back = p2[1];
                    }
                    begin += 0.1;
                    start.y -= begin;
                    end.y = start.y;
                  }
                }
              }
            }
            if (position == 0)
            {
              back -= 0.5;
              // The plane sits back - 0.5 above Min.z and spans x and y.
              mid1 = new Vector3d(box.Min.x, box.Min.y, box.Min.z + back);
              mid2 = new Vector3d(mid1.x + 0.5, mid1.y, mid1.z);
              mid3 = new Vector3d(mid1.x, mid1.y + 0.5, mid1.z);
              pl = new Plane3d(mid1, mid2, mid3);
            }
            else
            {
              back -= 0.5;
              mid1 = new Vector3d(box.Min.x, box.Min.y, box.Min.z + back);
              mid2 = new Vector3d(mid1.x + 0.5, mid1.y, mid1.z);
              mid3 = new Vector3d(mid1.x, mid1.y + 0.5, mid1.z);
              pl = new Plane3d(mid1, mid2, mid3);
            }
          }
          else
          {
            result = false;
          }
          break;
      }
      // result is false only when neither probe matched; a true result can still carry a plane
      // built from back = 0.
      return result;
    }
    /// <summary>
    /// Method that cut the model depending on the axis
    /// </summary>
    /// <param name="pl">Plane where the cut was made</param>
    /// <param name="edge">exis where the cut was made</param>
    /// <param name="fillHoles">True if makes the cut filling holes</param>
    public void CutModel(Plane3d pl, int edge, bool fillHoles = false)
    {
      // Delegates to the mesh's own CutByPlane with the third argument true; the wasCutted flags
      // and the cached box are not changed here.
      model.CutByPlane(pl, edge, true, fillHoles);
    }
    /// <summary>
    /// Method that cut model automaticaly 
    /// </summary>
    public void CutModelAutomaticaly(bool fillHoles = false)
    {
      // Tries the measured plane first; when it cannot be built, it falls back to sweeping a plane
      // up from the box minimum until the cross-section splits.
      Plane3d pl = new Plane3d();
      bool result = _GetCutterPlane(ref pl);
      // h is the step for moving the plane: -1 moves it one unit toward the negative end of the
      // axis in the first branch, and the fallback sets it to 1.
      double h = -1.0; //Height between Min plane and max plane
      // The cut is made on m, which then becomes the model, while the intersection tests below run
      // on model.
      DMesh3Splitteable m = new DMesh3Splitteable(model);
      
      if (result == true)
      {
        // The cross-section at the plane is returned as polygons; one polygon means the plane
        // meets the mesh in a single loop.
        List<Polygon2dHalf> loops = MeshUtil.MeshPlaneIntersection(model, pl, axis).Polygons;

        int count = loops.Count;
        if (count == 1)
          m.CutByPlane(pl, axis, true, fillHoles);
        else
        {
          // Each pass moves the plane one unit toward the negative axis end and recounts: with 3
          // loops at y = 2.5 the next test is y = 1.5, and the loop stops at the first plane with
          // one loop or none.
          while (count>1)
          {
            pl = CreatePlane(pl, h, axis);
            loops = MeshUtil.MeshPlaneIntersection(model, pl, axis).Polygons;
            count = loops.Count;
          }
          m.CutByPlane(pl, axis, true, fillHoles);
        }      
        // The cut result becomes the model; modelBoundingBox is not refreshed.
        model = new DMesh3Splitteable(m);
        wasCutted = true;
        wasCuttedAutomaticaly = true;
      }
      else
      {
        AxisAlignedBox3d box;
        if (boundingBoxState != BBState.NullValue)
        {
          box = modelBoundingBox;
        }
        else
        {
          box = GetBoundingBox();
          boundingBoxState = BBState.Computed;
        }
        // Fallback: the plane starts 1 unit above the box minimum along the axis.
        h = 1.0;
        Vector3d start, move, move2;
        // Half a cm in direction to the open bite
        if (axis == 0)
        {
          start = new Vector3d(box.Min.x + h, box.Min.y, box.Min.z);
          move = new Vector3d(start.x, start.y + 0.5, start.z);
          move2 = new Vector3d(start.x, start.y, start.z + 0.5);
        }
        else if (axis == 1)
        {
          start = new Vector3d(box.Min.x, box.Min.y + h, box.Min.z);
          move = new Vector3d(start.x + 0.5, start.y, start.z);
          move2 = new Vector3d(start.x, start.y, start.z + 0.5);
        }
        else
        {
          start = new Vector3d(box.Min.x, box.Min.y, box.Min.z + h);
          move = new Vector3d(start.x + 0.5, start.y, start.z);
          move2 = new Vector3d(start.x, start.y + 0.5, start.z);
        }
        pl = new Plane3d(start, move, move2);

        List<Polygon2dHalf> loops = MeshUtil.MeshPlaneIntersection(model, pl, axis).Polygons;
        int count = loops.Count;
        // The plane climbs one unit at a time while it crosses exactly one loop, then steps back
        // one unit: with Min.y 0, planes at 1 and 2 give one loop and 3 gives two, so the cut is
        // made at y = 2.
        while (count == 1)
        {
          pl = CreatePlane(pl, h, axis);
          loops = MeshUtil.MeshPlaneIntersection(model, pl, axis).Polygons;
          count = loops.Count;
        }

        pl = CreatePlane(pl, -h, axis);
        
        // This branch cuts model directly through CutModel rather than through a separate mesh.
        CutModel(pl, axis, fillHoles);
        wasCutted = true;
        // The fallback marks the second piece as the tooth side and records the cut as not
        // automatic.
        toothPosition = 2;
        wasCuttedAutomaticaly = false;

      }

    }
    /// <summary>
    /// The object is well formed
    /// </summary>
    /// <returns>true</returns>
    public bool IsWellFormed()
    {

      // Returns true without inspecting the mesh.
      return true;
    }
    /// <summary>
    /// Creates a Plane3d
    /// <param name="pl">Old plane</param>
    /// <param name="h">height</param>
    /// <param name="axis">axis</param>
    /// <returns>new Plane3d</returns>
    /// </summary>
    private Plane3d CreatePlane(Plane3d pl, double h, int axis)
    {
      // Only pl.Point is read: it is shifted by h along the axis, and two more points 0.5 away
      // along the other axes fix the plane, so the result stays perpendicular to the axis; axis 1,
      // point y 2.5 and h -1 give a plane through y 1.5.
      Vector3d start, move, move2;
      // Half a cm in direction to the open bite
      if (axis == 0)
      {
        start = new Vector3d(pl.Point.x + h, pl.Point.y, pl.Point.z);
        move = new Vector3d(start.x, start.y + 0.5, start.z);
        move2 = new Vector3d(start.x, start.y, start.z + 0.5);
      }
      else if (axis == 1)
      {
        start = new Vector3d(pl.Point.x, pl.Point.y + h, pl.Point.z);
        move = new Vector3d(start.x + 0.5, start.y, start.z);
        move2 = new Vector3d(start.x, start.y, start.z + 0.5);
      }
      else
      {
        start = new Vector3d(pl.Point.x, pl.Point.y, pl.Point.z + h);
        move = new Vector3d(start.x + 0.5, start.y, start.z);
        move2 = new Vector3d(start.x, start.y + 0.5, start.z);
      }
      Plane3d new_pl = new Plane3d(start, move, move2);
      return new_pl;
    }
    /// <summary>
    /// Create from the current mesh a hollow mesh. Once the hollow mesh is created is cutted in the axis of cut
    /// with an offset - 0.5.
    /// The result mesh is the mesh with the hollow bottom
    /// </summary>
    /// <param name="offset"> Double offset where cut the new mesh</param>
    public DMesh3 CutHollow(double offset = 2, double h=0.1, bool extendCap = true, bool reduce = false, bool removeHoles = false)
    {
      // The optional reduction runs Reducer toward an edge length of 0.1 and makes the result the
      // model, so the later steps see the reduced mesh.
      if (reduce)
      {
        Reducer r = new Reducer(model);
        r.ReduceToEdgeLength(0.1);
        model = new DMesh3Splitteable(r.Mesh, true);
      }
      // Hollow returns the outer surface plus an inner shell offset inward by offset; the box
      // below is measured on that result.
      DMesh3 newMesh = this.Hollow(offset);
      DMesh3Splitteable sm;
      AxisAlignedBox3d box;

      sm = new DMesh3Splitteable(newMesh, true);
      box = BoundsUtil.Bounds(sm);
      // The position fields decide which face of the hollow is opened.
      if (!position_founded) position_founded = _GetMeshPosition();
      if (position_founded)
      {
        Vector3d lc1;
        Vector3d lc2;
        Vector3d lc3;
        switch (axis)
        {
          case 1:
            // The cut plane sits offset + h in from the base face: with offset 2.1, h 0.1 and
            // Min.y 0 on a y_pos -1 model it lies at y = 2.2.
            if (y_pos == -1)
              lc1 = new Vector3d(box.Min.x, box.Min.y + offset + h, box.Min.z);
            else
              lc1 = new Vector3d(box.Min.x, box.Min.y + box.Height - offset - h, box.Min.z);
            lc2 = new Vector3d(lc1.x + 0.5, lc1.y, lc1.z);
            lc3 = new Vector3d(lc1.x, lc1.y, lc1.z + 0.5);
            break;
          case 0:
            if (x_pos == -1)
              lc1 = new Vector3d(box.Min.x + offset + h, box.Min.y, box.Min.z);
            else
              lc1 = new Vector3d(box.Min.x + box.Width - offset - h, box.Min.y, box.Min.z);
            lc2 = new Vector3d(lc1.x, lc1.y + 0.5, lc1.z);
            lc3 = new Vector3d(lc1.x, lc1.y, lc1.z + 0.5);
            break;
          default:
            if (z_pos == -1)
              lc1 = new Vector3d(box.Min.x, box.Min.y, box.Min.z + offset + h);
            else
              lc1 = new Vector3d(box.Min.x, box.Min.y, box.Min.z + box.Depth - offset - h);
            lc2 = new Vector3d(lc1.x + 0.5, lc1.y, lc1.z);
            lc3 = new Vector3d(lc1.x, lc1.y + 0.5, lc1.z);
            break;
        }
        Plane3d placeToCut = new Plane3d(lc1, lc2, lc3);
        // The third argument is the inverse of extendCap, and the fourth, false, is the slot
        // through which CutModel passes its fillHoles flag.
        sm.CutByPlane(placeToCut, axis, !extendCap, false);
        if (extendCap)
        {
          List<List<Vector3d>> loops = sm.Loops;
          // Fewer than two loops, or fewer than two loops with at least 150 points, returns
          // newMesh and clears wasCutted.
          if (loops.Count < 2 || sm.HowManyLoopsWithOrMore(150) < 2)
          {
            wasCutted = false;
            return newMesh;
          }

          List<List<Vector3d>> loopsMayor = new List<List<Vector3d>>();
          PolygonCollection pc1 = new PolygonCollection(axis);
          int k = 0;
          // Leading loops with more than 150 points become the outer ring set; the scan stops at
          // the first smaller loop, so a large loop listed after it stays with the small ones.
          for (; k < loops.Count; k++)
          {
            if (loops[k].Count > 150)
            {
              loopsMayor.Add(new List<Vector3d>(loops[k]));
              pc1.Add(loops[k], axis, true);
            }
            else
              break;
          }
          // The loops taken as large are removed, so the rest go to the second collection and are
          // capped separately.
          loops.RemoveRange(0, k);
          PolygonCollection pc2 = new PolygonCollection(axis);
          foreach (List<Vector3d> l in loops)
          {
            pc2.Add(l, axis, true);
          }

          // Preparing terminal loop
          DMesh3 l1 = growLoops(loopsMayor, offset, x_pos, y_pos, z_pos, axis);
          // growLoops raises a wall of height offset from the large loops toward the side given by
          // the position offsets; for axis 1 with y_pos -1 its triangles are flipped.
          if (axis == 1 && y_pos == -1) l1.ReverseAllTriangleOrientation();
          double thickness;
          // thickness carries the side's sign, e.g. -offset for axis 1 with y_pos -1, and
          // MoveInEdge shifts the large-loop polygons by it before triangulating.
          if (axis == 1) thickness = y_pos == -1 ? -offset : offset;
          else if (axis == 0) thickness = x_pos == -1 ? -offset : offset;
          else thickness = z_pos == -1 ? -offset : offset;
          pc1.MoveInEdge(thickness);

          // Both collections are triangulated into flat caps; for axis 1 with y_pos 1 both caps
          // are flipped.
          var p1 = pc1.Triangulate(false);
          var p2 = pc2.Triangulate(false);

          DMesh3 l2 = MeshUtil.FromTriangulation(p1);
          if (axis == 1 && y_pos == 1) l2.ReverseAllTriangleOrientation();
          DMesh3 l3 = MeshUtil.FromTriangulation(p2);
          if (axis == 1 && y_pos == 1) l3.ReverseAllTriangleOrientation();
          DMesh3 offsetTerminal;
          // The piece index is toothPosition + 1 for axis 1 with y_pos 1 and toothPosition - 1
          // otherwise, so toothPosition 1 usually extracts piece 0.
          if (axis == 1 && y_pos == 1)
            offsetTerminal = sm.ExtractMesh(toothPosition + 1);
          else
            offsetTerminal = sm.ExtractMesh(toothPosition - 1);
          // Caps and wall are appended to the extracted piece, which is returned; model itself is
          // not replaced here.
          MeshEditor me = new MeshEditor(offsetTerminal);
          me.AppendMesh(l2);
          me.AppendMesh(l3);
          me.AppendMesh(l1);

          wasCutted = true;
          return offsetTerminal;
        }
        else
        {
          wasCutted = false;
          return newMesh;
        }
      }
      // Without a found position the hollow mesh is returned uncut and wasCutted keeps its value.
      return newMesh;
    }

    /// <summary>
    /// A new AABB tree is built on each call; the nearest triangle's face normal is summed with the
    /// normals of its edge neighbours from TriTrianglesItr, and the sum is normalized.
    /// </summary>
    public Vector3d GetNormalNearPointInNeigborhood(Vector3d point, double radio)
    {
      Vector3d normal = Vector3d.Zero;
      Vector3d va = new Vector3d();
      Vector3d vb = new Vector3d();
      Vector3d vc = new Vector3d();

      DMesh3Splitteable dms = Model;
      DMeshAABBTree3 tree = new DMeshAABBTree3(dms, true);

      int vertex = tree.FindNearestVertex(point);
      int triangle = tree.FindNearestTriangle(point);
      Index3i neighboorsT = dms.GetTriNeighbourTris(triangle);

      normal += dms.GetTriNormal(triangle);
      foreach (int tEdge in dms.TriTrianglesItr(triangle))
      {
        normal += dms.GetTriNormal(tEdge);
      }
      return normal.Normalized;
    }

    public void PrepareImpresion(
      string text3D,
      MeshPosition textPosition,
      MeshPosition impressionPosition,
      bool addStandarBar = true,
      bool makeHollow = true,
      double offset = 2,
      double thickness = 0.1,
      bool extendCap = true,
      bool addMark = true,
      bool reduce = true
      )
    {
      // Steps run in a fixed order, each optional: the file-name mark, hollowing, the text bar,
      // and for DownVertical a base plus rotation.
      if (addMark) AddMark();        

      if (makeHollow)
      {
        // The hollow uses a fixed offset of 2.1 together with the given thickness, extendCap and
        // reduce.
        DMesh3 oMesh = CutHollow(2.1, thickness, extendCap, reduce);
        AxisAlignedBox3d aabb = BoundsUtil.Bounds(oMesh);
        // The hollowed mesh is kept only if its diagonal differs by less than 8 from the cached
        // box's: 80 against 85 is accepted, while 80 against 90 keeps the previous model.
        if (Math.Abs(aabb.DiagonalLength - modelBoundingBox.DiagonalLength) < 8)
          model = new DMesh3Splitteable(oMesh, true);
      }

      if (addStandarBar)
      {
        // Text is added only when it is non-empty, which also keeps the length divisor in
        // AddText3D above zero.
        if (text3D != null && text3D.Length != 0)
          AddText3D(text3D, textPosition);
      }

      if (impressionPosition == MeshPosition.DownVertical)
      {
        // Rotation applies to any DownVertical layout; only the base depends on centered text.
        if (textPosition == MeshPosition.Centered)
        {
          addVerticalBase();
        }
          rotateForImpression();

      }
    }

    private DMesh3 growLoops(List<List<Vector3d>> loops, double height, int x, int y, int z, int axis)
    {

      // Builds a band of quads joining each loop to a copy of it shifted by height along the axis,
      // with the shift's sign taken from the side offset.
      DMesh3 r = new DMesh3(true, false, false);
      List<Vector3d> v = new List<Vector3d>();

      List<int> indexes = new List<int>();
      int vertex1, vertex2, vertex3;
      Vector3d p1;
      Vector3d p2;
      Vector3d p3;

      switch (axis)
      {
        case 1:
          height = y == -1 ? -height : height;
          vertex1 = 0;
          foreach (List<Vector3d> l in loops)
          {
            // mem is where this loop's points start in v; points go in pairs (original, shifted),
            // and i runs to l.Count so the last pair repeats the first point and closes the band.
            int mem = v.Count;
            for (int i = 0; i <= l.Count; i++)
            {
              Vector3d vertex = l[i % l.Count];

              v.Add(new Vector3d(vertex.x, vertex.y, vertex.z));
              v.Add(new Vector3d(vertex.x, vertex.y + height, vertex.z));
              if (i < l.Count)
              {
                // vertex1 counts loops here: even loops use one winding and odd loops the reverse.
                // For i = 0 with mem 0 the quad is triangles 0, 1, 2 and 1, 3, 2, joining points 0
                // and 1 and their shifted copies.
                if (vertex1 % 2 == 0)
                {
                  indexes.Add(mem + i * 2);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 2);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 3);
                  indexes.Add(mem + i * 2 + 2);
                }
                else
                {
                  indexes.Add(mem + i * 2);
                  indexes.Add(mem + i * 2 + 2);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 2);
                  indexes.Add(mem + i * 2 + 3);
                }
              }
            }
            vertex1++;
          }
          break;
        case 0:
          height = x == -1 ? -height : height;
          vertex1 = 0;
          foreach (List<Vector3d> l in loops)
          {
            int mem = v.Count;
            for (int i = 0; i <= l.Count; i++)
            {
              Vector3d vertex = l[i % l.Count];

              v.Add(new Vector3d(vertex.x, vertex.y, vertex.z));
              v.Add(new Vector3d(vertex.x + height, vertex.y, vertex.z));
              if (i < l.Count)
              {
                if (vertex1 % 2 == 0)
                {
                  indexes.Add(mem + i * 2);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 2);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 3);
                  indexes.Add(mem + i * 2 + 2);
                }
                else
                {
                  indexes.Add(mem + i * 2);
                  indexes.Add(mem + i * 2 + 2);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 2);
                  indexes.Add(mem + i * 2 + 3);
                }
              }
            }
            vertex1++;
          }
          break;
        default:
          height = z == -1 ? -height : height;
          vertex1 = 0;
          foreach (List<Vector3d> l in loops)
          {
            int mem = v.Count;
            for (int i = 0; i <= l.Count; i++)
            {
              Vector3d vertex = l[i % l.Count];
              v.Add(new Vector3d(vertex.x, vertex.y, vertex.z));
              v.Add(new Vector3d(vertex.x, vertex.y, vertex.z + height));
              if (i < l.Count)
              {

                if (vertex1 % 2 == 0)
                {
                  indexes.Add(mem + i * 2);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 2);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 3);
                  indexes.Add(mem + i * 2 + 2);
                }
                else
                {
                  indexes.Add(mem + i * 2);
                  indexes.Add(mem + i * 2 + 2);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 1);
                  indexes.Add(mem + i * 2 + 2);
                  indexes.Add(mem + i * 2 + 3);
                }
              }
            }
            vertex1++;
          }
          break;
      }

      // Each triangle gets three new vertices, so the result shares no vertices: a 200-point loop
      // gives 402 points, 400 triangles and 1200 appended vertices.
      int n_triangles = indexes.Count / 3;
      for (int i = 0; i < n_triangles; i++)
      {
        vertex1 = indexes[3 * i];
        vertex2 = indexes[3 * i + 1];
        vertex3 = indexes[3 * i + 2];
        p1 = new Vector3d(v[vertex1].x, v[vertex1].y, v[vertex1].z);
        p2 = new Vector3d(v[vertex2].x, v[vertex2].y, v[vertex2].z);
        p3 = new Vector3d(v[vertex3].x, v[vertex3].y, v[vertex3].z);
        vertex1 = r.AppendVertex(p1);
        vertex2 = r.AppendVertex(p2);
        vertex3 = r.AppendVertex(p3);
        r.AppendTriangle(vertex1, vertex2, vertex3);
      }
      return r;
    }
    /// <summary>
    /// Merges the current mesh with a mesh created from the original mesh extended by an offset
    /// </summary>
    /// <param name="offset">Thickness of the new mesh</param>
    /// <returns>the merged mesh</returns>
    public DMesh3Splitteable Hollow(double offset = 2)
    {

      WriteOptions options = new WriteOptions();
      options.bWriteBinary = true;

      // 128 cells along the longest side sets both the distance grid and the marching cubes
      // resolution.
      int meshResolution = 128;

      DMesh3Splitteable watertightSourceMesh = new DMesh3Splitteable(model);

      BoundedImplicitFunction3d implicitSource = _meshToImplicitF(watertightSourceMesh, meshResolution, offset);

      // Offset -offset moves the zero level to where the signed distance equals -offset, which
      // with the grid's negative-inside sign lies offset units inside the surface.
      ImplicitOffset3d implicitOffset = new ImplicitOffset3d
      {
        A = implicitSource,
        Offset = -offset
      };

      // Marching cubes extracts that inner surface at the same 128-cell resolution.
      DMesh3 finalMesh = _generateMeshF(implicitOffset, meshResolution);

      // Reversing orientation makes the inner shell face the opposite way to the outer surface, as
      // the inside wall of a hollow solid.
      finalMesh.ReverseOrientation();

      MeshEditor meshEditor = new MeshEditor(watertightSourceMesh);
      // The shell joins the source mesh under a newly allocated triangle group, so its triangles
      // stay distinguishable from the outer surface.
      meshEditor.AppendMesh(finalMesh, finalMesh.AllocateTriangleGroup());

      return new DMesh3Splitteable(meshEditor.Mesh, true);
    }
    /// <summary>
    /// Add a text3d where the position parameter determines the way the text is located
    /// </summary>
    /// <param name="text">text to create</param>
    /// <param name="textPosition">the text position</param>
    public bool AddText3D(string text, MeshPosition textPosition)
    {
      // Builds a ribbon text mesh, places it against the face chosen by the position offsets,
      // rotates it about its own box center and merges it into the model; nothing is merged when
      // no position is found, and the return value reports that.
      RibbonTextGenerator tg = new RibbonTextGenerator();
      tg.Text = text;
      AxisAlignedBox3d originalBox;
      if (boundingBoxState != BBState.NullValue)
      {
        originalBox = modelBoundingBox;
      }
      else
      {
        originalBox = GetBoundingBox();
        boundingBoxState = BBState.Computed;
      }
      if (!position_founded) position_founded = _GetMeshPosition();
      DMesh3 str;
      // Letter scale comes from the measured width: width 20 and four characters give a factor of
      // 5, so centered text gets Size 2.12 * 5 = 10.6.
      float factor = (float)width / text.Length;
      double xrads = 0, yrads = 0, zrads = 0;
      Vector3d translation;
      Vector3d center = originalBox.Center;
      if(textPosition == MeshPosition.Centered)
      {
        tg.BaseHeight = 3.75;
        tg.Depth = 0.5;
        tg.BaseDepth = 1.5;
        tg.Size = 2.12f * factor;
      }
      else
      {
        tg.BaseHeight = 3.75;
        tg.Depth = 0.5;
        tg.BaseDepth = 1.5;
        tg.Size = 3;
      }
      if(position_founded)
      {
        switch (axis)
        {
          case 1: // (xy) plane move on y axis (Num 1)
            if (textPosition == MeshPosition.Centered)
            {
              // Centered text: the bar is 70% of the box depth long when y_pos is 0, else 70% of
              // its width, and the center moves a quarter of that extent in from the side the
              // offsets name.
              tg.BaseLength = y_pos == 0 ? originalBox.Depth * 0.7 : originalBox.Width * 0.7;
              str = tg.GetMesh();
              AxisAlignedBox3d newBox = BoundsUtil.Bounds(str);
              if (x_pos == 0)
                center.z = z_pos == -1 ? center.z + originalBox.Depth * 0.25 : center.z - originalBox.Depth * 0.25;
              else
                center.x = x_pos == -1 ? center.x + originalBox.Width * 0.25 : center.x - originalBox.Width * 0.25;
              // The translation moves the text's box center onto the target point; the rotations
              // below pivot on the text's own center, so they do not move it again.
              translation = center - newBox.Center;

              // x_pos 1 gives a quarter turn, -1 the opposite turn and 0 none; z_pos 1 overrides
              // this with a half turn, and y_pos 1 adds a half turn on the other axis.
              zrads = x_pos == 1 ? Math.PI / 2 : x_pos == 0 ? 0 : -Math.PI / 2;
              zrads = z_pos == 1 ? Math.PI : zrads;
              yrads = y_pos == 1 ? Math.PI : yrads;

              MeshTransforms.Translate(str, translation);

              newBox = BoundsUtil.Bounds(str);
              // Angles are in radians and the quaternions take degrees, hence 180 * angle / PI. In
              // this case tqX turns about y with zrads and tqY about z with yrads, and the three
              // rotations apply about z, then y, then x.
              Quaterniond normalRotatorQuaternion = new Quaterniond(new Vector3d(1, 0, 0), (180 * xrads) / Math.PI);
              Quaterniond tqX = new Quaterniond(new Vector3d(0, 1, 0), (180 * zrads) / Math.PI);
              Quaterniond tqY = new Quaterniond(new Vector3d(0, 0, 1), (180 * yrads) / Math.PI);

              MeshTransforms.Rotate(str, newBox.Center, tqY);
              MeshTransforms.Rotate(str, newBox.Center, tqX);
              MeshTransforms.Rotate(str, newBox.Center, normalRotatorQuaternion);
              // After merging, the model is wrapped anew; the cached box keeps its pre-text
              // extents.
              model.Merge(str);
              model = new DMesh3Splitteable((DMesh3)model, true);
            }
            else
            {
              // Side bar: 99% of the depth or width long and 40% of the box depth tall, pushed
              // toward the box edge so its outer side reaches the edge.
              tg.BaseLength = y_pos == 0 ? originalBox.Depth * 0.99 : originalBox.Width * 0.99;
              tg.BaseHeight = originalBox.Depth * 0.4;
              str = tg.GetMesh();
              AxisAlignedBox3d newBox = BoundsUtil.Bounds(str);
              if (x_pos == 0)
                center.z = z_pos == -1 ? center.z + originalBox.Depth * 0.5 - newBox.Depth * 0.5 : center.z - originalBox.Depth * 0.5 + newBox.Depth * 0.5;
              else
                center.x = x_pos == -1 ? center.x + originalBox.Width * 0.5 - newBox.Depth * 0.5 : center.x - originalBox.Width * 0.5 + newBox.Depth * 0.5;

              translation = center - newBox.Center;
              // The y component is set from the base face: half the bar height plus 1 inside Min.y
              // or Max.y.
              translation.y = y_pos == -1 ? originalBox.Min.y + tg.BaseHeight / 2 + 1: originalBox.Max.y - tg.BaseHeight / 2 - 1 ;
              
              zrads = x_pos == 1 ? -Math.PI / 2 : x_pos == -1 ? Math.PI / 2: 0;
              zrads = z_pos == 1 ? Math.PI : zrads;
              xrads = y_pos == 1 ? -Math.PI / 2 : Math.PI / 2;
              yrads = z_pos == 1 ? Math.PI : yrads; 

              MeshTransforms.Translate(str, translation);

              newBox = BoundsUtil.Bounds(str);
              Quaterniond normalRotatorQuaternion = new Quaterniond(new Vector3d(1, 0, 0), (180 * xrads) / Math.PI);
              Quaterniond tqX = new Quaterniond(new Vector3d(0, 1, 0), (180 * zrads) / Math.PI);
              Quaterniond tqY = new Quaterniond(new Vector3d(0, 0, 1), (180 * yrads) / Math.PI);

              MeshTransforms.Rotate(str, newBox.Center, tqY);
              MeshTransforms.Rotate(str, newBox.Center, tqX);
              MeshTransforms.Rotate(str, newBox.Center, normalRotatorQuaternion);
              model.Merge(str);
              model = new DMesh3Splitteable((DMesh3)model, true);
            }
            break;
          case 0: // (zy) plane move on x axis (Num 2) 
            if (textPosition == MeshPosition.Centered)
            {
              // Axis 0 mirrors axis 1, with the text moved in along y or z and its x placement
              // taken from the Min.x or Max.x face.
              tg.BaseLength = z_pos == 0 ? originalBox.Depth * 0.7 : originalBox.Width * 0.7;
              str = tg.GetMesh();
              AxisAlignedBox3d newBox = BoundsUtil.Bounds(str);
              if (y_pos == 0)
                center.z = z_pos == -1 ? center.z + originalBox.Depth * 0.25 : center.z - originalBox.Depth * 0.25;
              else
                center.y = y_pos == -1 ? center.y + originalBox.Height * 0.25 : center.y - originalBox.Height * 0.25;
              translation = center - newBox.Center;
              // For centered text the x value is two base depths from Min.x, or depth plus base
              // depth from Max.x.
              translation.x = x_pos == -1 ? originalBox.Min.x + tg.BaseDepth + tg.BaseDepth: originalBox.Max.x - tg.Depth - tg.BaseDepth;

              xrads = y_pos == 1 ? Math.PI / 2 : y_pos == 0 ? 0 : -Math.PI / 2;
              xrads = z_pos == 1 ? Math.PI : xrads;
              zrads = x_pos == 1 ? Math.PI : zrads;

              MeshTransforms.Translate(str, translation);

              newBox = BoundsUtil.Bounds(str);
              // Here each angle goes to its own axis: xrads about x, yrads about y, zrads about z.
              Quaterniond normalRotatorQuaternion = new Quaterniond(new Vector3d(1, 0, 0), (180 * xrads) / Math.PI);
              Quaterniond tqX = new Quaterniond(new Vector3d(0, 1, 0), (180 * yrads) / Math.PI);
              Quaterniond tqY = new Quaterniond(new Vector3d(0, 0, 1), (180 * zrads) / Math.PI);

              MeshTransforms.Rotate(str, newBox.Center, tqY);
              MeshTransforms.Rotate(str, newBox.Center, tqX);
              MeshTransforms.Rotate(str, newBox.Center, normalRotatorQuaternion);
              model.Merge(str);
              model = new DMesh3Splitteable((DMesh3)model, true);
            }
            else
            {
              tg.BaseLength = z_pos == 0 ? originalBox.Depth * 0.99 : originalBox.Width * 0.99;
              // The axis 0 side bar is 65% of the box depth tall.
              tg.BaseHeight = originalBox.Depth * 0.65;
              str = tg.GetMesh();
              AxisAlignedBox3d newBox = BoundsUtil.Bounds(str);
              if (y_pos == 0)
                center.z = z_pos == -1 ? center.z + originalBox.Depth * 0.5 - newBox.Depth * 0.5 : center.z - originalBox.Depth * 0.5 + newBox.Depth * 0.5;
              else
                center.y = y_pos == -1 ? center.y + originalBox.Height * 0.5 - newBox.Depth * 0.5 : center.y - originalBox.Height * 0.5 + newBox.Depth * 0.5;

              translation = center - newBox.Center;
              translation.x = x_pos == -1 ? originalBox.Min.x + tg.BaseHeight / 2 + 1: originalBox.Max.x - tg.BaseHeight / 2 - 1;
              
              xrads = y_pos == 1 ? -Math.PI / 2 : y_pos == -1 ? Math.PI / 2: 0;
              xrads = z_pos == 1 ? Math.PI : xrads;
              yrads = z_pos == 1 ? -Math.PI / 2 : Math.PI / 2;
              zrads = x_pos == 1 ? Math.PI : zrads; 

              MeshTransforms.Translate(str, translation);

              newBox = BoundsUtil.Bounds(str);
              Quaterniond normalRotatorQuaternion = new Quaterniond(new Vector3d(1, 0, 0), (180 * xrads) / Math.PI);
              Quaterniond tqX = new Quaterniond(new Vector3d(0, 1, 0), (180 * yrads) / Math.PI);
              Quaterniond tqY = new Quaterniond(new Vector3d(0, 0, 1), (180 * zrads) / Math.PI);

              MeshTransforms.Rotate(str, newBox.Center, tqY);
              MeshTransforms.Rotate(str, newBox.Center, tqX);
              MeshTransforms.Rotate(str, newBox.Center, normalRotatorQuaternion);
              model.Merge(str);
              model = new DMesh3Splitteable((DMesh3)model, true);
            }
            break;
          default: // (xz) plane move on z axis (Num 3)
            // Axis 2 first measures the mesh across the text site with actual_width and, when that
            // succeeds, sizes and centers the text on the measured span.
            Vector3d max, min;
            max = new Vector3d();
            min = new Vector3d();
            Vector3d aux;
            double text_width;
            if (textPosition == MeshPosition.Centered)
            {
              if (x_pos == 0)
              {
                center.y = y_pos == -1 ? center.y + originalBox.Height * 0.25 : center.y - originalBox.Height * 0.25;
                Vector3d new_center = z_pos == -1 ? new Vector3d(center.x, center.y, originalBox.Min.z + tg.BaseDepth) : new Vector3d(center.x, center.y, originalBox.Max.z - tg.BaseDepth);
                // actual_width returns double.MaxValue when either ray misses, and that case keeps
                // the width-based size set above.
                text_width = actual_width(new_center, 0, ref max, ref min);
              }
              else
              {
                center.x = x_pos == -1 ? center.x + originalBox.Width * 0.25: center.x - originalBox.Width * 0.25;
                Vector3d new_center = z_pos == -1 ? new Vector3d(center.x, center.y, originalBox.Min.z + tg.BaseDepth) : new Vector3d(center.x, center.y, originalBox.Max.z - tg.BaseDepth);
                text_width = actual_width(new_center, 1, ref max, ref min);
              }
              // A span of 18 with "AB12" gives factor 4.5, Size 1.36 * 4.5 = 6.12 and a bar of 18
              // * 1.05 = 18.9; the center moves to the midpoint of the two closest hits.
              if (text_width > 1 && text_width != Double.MaxValue)
              {
                factor = (float)text_width / text.Length;
                tg.Size = 1.36f * factor;
                tg.BaseLength = text_width * 1.05;
                aux = MathUtil.HalfPoint(max, min);
                center = aux;
              }
              str = tg.GetMesh();
              AxisAlignedBox3d newBox = BoundsUtil.Bounds(str);
              translation = center - newBox.Center;
              // The z value is depth plus base depth in from the Min.z or Max.z face.
              translation.z = z_pos == -1 ? originalBox.Min.z + tg.Depth + tg.BaseDepth : originalBox.Max.z - tg.Depth - tg.BaseDepth;

              zrads = x_pos == 1 ? Math.PI / 2 : x_pos == 0 ? 0 : -Math.PI / 2;
              zrads = y_pos == 1 ? Math.PI : zrads;
              yrads = z_pos == 1 ? Math.PI : yrads;

              MeshTransforms.Translate(str, translation);

              newBox = BoundsUtil.Bounds(str);
              Quaterniond normalRotatorQuaternion = new Quaterniond(new Vector3d(1, 0, 0), (180 * xrads) / Math.PI);
              Quaterniond tqX = new Quaterniond(new Vector3d(0, 1, 0), (180 * yrads) / Math.PI);
              Quaterniond tqY = new Quaterniond(new Vector3d(0, 0, 1), (180 * zrads) / Math.PI);

              MeshTransforms.Rotate(str, newBox.Center, tqY);
              MeshTransforms.Rotate(str, newBox.Center, tqX);
              MeshTransforms.Rotate(str, newBox.Center, normalRotatorQuaternion);
              model.Merge(str);
              model = new DMesh3Splitteable((DMesh3)model, true);
            }
            else
            {
              // The measuring point sits one base depth inside Max.y when y_pos is -1, otherwise
              // inside Min.y.
              Vector3d new_center = y_pos == -1 ? new Vector3d(center.x, originalBox.Max.y - tg.BaseDepth, center.z) : new Vector3d(center.x, originalBox.Min.y + tg.BaseDepth, center.z);
              int axisActual = x_pos == 0 ? 0 :  1;
              text_width = actual_width(new_center, axisActual, ref max, ref min);
              if (text_width > 1 && text_width != Double.MaxValue)
              {
                factor = (float)text_width / text.Length;
                // A successful measure only rescales the letters here, by 1.1 times the factor;
                // the bar length stays 99% of the box height or width.
                tg.Size = 1.1f * factor;
              }
              tg.BaseLength = y_pos == 0 ? originalBox.Height * .99 : originalBox.Width * .99;
              tg.BaseHeight = originalBox.Depth * 0.45;
              str = tg.GetMesh();
              AxisAlignedBox3d newBox = BoundsUtil.Bounds(str);
              if (x_pos == 0)
              {
                center.y = y_pos == -1 ? center.y + originalBox.Height * 0.5 - newBox.Depth * 0.5 : center.y - originalBox.Height * 0.5 + newBox.Depth * 0.5;
              }
              else
              {
                center.x = x_pos == -1 ? center.x + originalBox.Width * 0.5 - newBox.Depth * 0.5 : center.x - originalBox.Width * 0.5 + newBox.Depth * 0.5;
              }
              translation = center - newBox.Center;
              // The z value is half the bar height plus 1 in from the base face.
              translation.z = z_pos == -1 ? originalBox.Min.z + tg.BaseHeight / 2 + 1: originalBox.Max.z - tg.BaseHeight / 2 - 1;

              zrads = x_pos == 1 ? -Math.PI / 2 : x_pos == -1 ? Math.PI / 2 : 0;
              zrads = y_pos == 1 ? Math.PI : zrads;
              xrads = y_pos == 1 ? -Math.PI / 2 : Math.PI / 2;
              yrads = z_pos == 1 ? Math.PI : yrads;

              MeshTransforms.Translate(str, translation);

              newBox = BoundsUtil.Bounds(str);
              Quaterniond normalRotatorQuaternion = new Quaterniond(new Vector3d(1, 0, 0), (180 * xrads) / Math.PI);
              Quaterniond tqX = new Quaterniond(new Vector3d(0, 1, 0), (180 * yrads) / Math.PI);
              Quaterniond tqY = new Quaterniond(new Vector3d(0, 0, 1), (180 * zrads) / Math.PI);

              MeshTransforms.Rotate(str, newBox.Center, tqY);
              MeshTransforms.Rotate(str, newBox.Center, tqX);
              MeshTransforms.Rotate(str, newBox.Center, normalRotatorQuaternion);
              model.Merge(str);
              model = new DMesh3Splitteable((DMesh3)model, true);
            }
            break;
        }
      }
      return position_founded;
    }

    /// <summary>
    /// Add the Mark with name|mark to the current mesh
    /// </summary>
    /// <returns>if a place for the mark was found</returns>
    public bool AddMark()
    {
      // Finds a cross-section loop with first_possible_molar, casts from its center toward the box
      // side it lies on, and places the file-name mark near the farthest hit, turned to the
      // surface normal there; for axis 0 and 1 no ray is cast, so nothing is merged.
      Polygon2dHalf loop = new Polygon2dHalf();
      SolidTextGenerator b = new SolidTextGenerator();
        DMesh3 str;
        bool first_loop = false;
        Vector3d centro_loop;
        Vector3d centro_bb;
        Vector3d intersect = new Vector3d();
        double min_distance = Double.MinValue;
        List<Vector3d> inters = new List<Vector3d>();
        Vector3d normal = Vector3d.Zero;

      if (Model != null)
      {
        first_loop = first_possible_molar(ref loop);
        if (first_loop)
        {
          centro_loop = loop.GeometricCenter();
          centro_bb = Model.GetBounds().Center;
          switch (axis)
          {
            case 1: // (xy) plane, move
              break;
            case 0: // (zy) plane move

              break;
            default: // (xz) plane

              
              // With x_pos 0 the ray runs along x toward Max.x or Min.x, whichever side of the box
              // center the loop center lies on; otherwise it runs along y.
              if (x_pos == 0)
              {
                if (centro_loop.x > centro_bb.x)
                {
                  Vector3d new_p = new Vector3d(Model.GetBounds().Max.x, centro_loop.y, centro_loop.z);
                  inters = loop.Intersects(centro_loop, new_p);
                }
                else
                {
                  Vector3d new_p = new Vector3d(Model.GetBounds().Min.x, centro_loop.y, centro_loop.z);
                  inters = loop.Intersects(centro_loop, new_p);
                }
              }
              else
              {
                if (centro_loop.y > centro_bb.y)
                {
                  Vector3d new_p = new Vector3d(centro_loop.x, Model.GetBounds().Max.y, centro_loop.z);
                  inters = loop.Intersects(centro_loop, new_p);
                }
                else
                {
                  Vector3d new_p = new Vector3d(centro_loop.x, Model.GetBounds().Min.y, centro_loop.z);
                  inters = loop.Intersects(centro_loop, new_p);
                }
              }
              break;
          }

          // No mark is made without hits or without a file name, since GetMark reads fileName.
          if (inters.Count > 0 && fileName != null)
          {
            // min_distance starts at double.MinValue and only grows, so the hit kept is the
            // farthest from the loop center.
            foreach (Vector3d v in inters)
              if (centro_loop.Distance(v) > min_distance)
              {
                min_distance = centro_loop.Distance(v);
                intersect = new Vector3d(v);
              }

            intersect = Model.GetVtxNeighbourVtx(intersect);
            Vector3d p1, p2, p3;
            p1 = new Vector3d();
            p2 = new Vector3d();
            p3 = new Vector3d();
            // Only triangles with a corner exactly equal to intersect add to the normal, so the
            // sum is the face normals around that vertex and stays zero if none match.
            for (int i = 0; i < Model.TriangleCount; i++)
            {
              Model.GetTriVertices(i, ref p1, ref p2, ref p3);
              var Triangle = new Triangle3d(p1, p2, p3);
              double massToIntersect = intersect.Distance(Triangle.GeometricCenter());
              if (p1 == intersect || p2 == intersect || p3 == intersect)
              {
                normal += MathUtil.Normal(p1, p2, p3);
              }
              
            }
            string name = GetMark();
            b.Text = name;
            b.Depth = 0.5;
            b.Size = 3;
            str = b.GetMesh();
            AxisAlignedBox3d newBox = BoundsUtil.Bounds(str);
            WriteOptions options = new WriteOptions();
            options.bWriteBinary = true;
            // The text is centered on the origin so the rotations below turn it in place.
            Vector3d translation = -newBox.Center;
            MeshTransforms.Translate(str, translation);
            newBox = BoundsUtil.Bounds(str);
            Vector3d z = new Vector3d(0, 0, 1);
            // theta is the angle between the summed normal and +z, and the first rotation turns by
            // theta about normal × z.
            double theta = Math.Acos(normal.Normalized.Dot(z.Normalized));
            // This local axis hides the axis property for the rest of the block.
            Vector3d axis = normal.Normalized.Cross(z.Normalized);
            axis.Normalize();
            var vDelRot = geometry3Sharp.math.MatrixTransform.rotate((float)theta, new Vector3f(axis.x, axis.y, axis.z));
            newBox = BoundsUtil.Bounds(str);
            var m3Rot = vDelRot.ToMatrix3f();
            MeshUtil.Rotate(str, m3Rot, newBox.Center);
            // The mark is moved onto the chosen vertex position.
            translation = intersect;
            MeshTransforms.Translate(str, translation);
            newBox = BoundsUtil.Bounds(str);
            double ax, ay, az;
            ax = MathUtil.xAngle(normal.Normalized);
            ay = MathUtil.yAngle(normal.Normalized);
            az = MathUtil.zAngle(normal.Normalized);
            // The second rotation spins the mark about the normal by az, with the sign flipped
            // when the cross product's y is negative.
            if (axis.y < 0) az = -az;
            vDelRot = geometry3Sharp.math.MatrixTransform.rotate((float)az, new Vector3f(normal.x, normal.y, normal.z).Normalized);
            m3Rot = vDelRot.ToMatrix3f();
            MeshUtil.Rotate(str, m3Rot, newBox.Center);
            Model.Merge(str);
          }
        }
      }
      // Returns whether a loop was found, which is true even when no mark was merged.
      return first_loop;
    }

    /// <summary>
    /// This method rotates the model to be ready to print. Only transforms
    /// the mesh rotating the mesh in the axis where x,y,z where onto
    /// zero to radians.
    /// The rotation is in a way in each axis, according to the axis variable,
    /// where axis is the axis where the cut ocurs.
    /// Depending in the combination between position and x,y,z, the mesh is rotated
    /// individually on each axis.
    /// </summary>
    private void rotateForImpression()
    {
      // Turns the whole model a quarter turn about one axis chosen from the position offsets; the
      // default quaternion has angle 0, so the mesh keeps its orientation when no case sets it.
      double theta = 0.0;
      Quaterniond normalRotatorQuaternion = new Quaterniond(new Vector3d(0, 0, 0), 0);
      if (!position_founded) position_founded = _GetMeshPosition();
      if(position_founded)
      {
        switch (axis)
        {
          case 1: // (xy) plane, move on x axis (Num 1)
            // Axis 1: with x_pos 0 the turn is about x, -90° for z_pos -1 and +90° otherwise; with
            // z_pos 0 it is about z, signed by x_pos.
            if (x_pos == 0)
            {
              theta = z_pos == -1 ? -Math.PI / 2 : Math.PI / 2;
              normalRotatorQuaternion = new Quaterniond(new Vector3d(1, 0, 0), (180 * theta) / Math.PI);
            }
            else if (z_pos == 0)
            {
              theta = x_pos == -1 ? -Math.PI / 2 : Math.PI / 2;
              normalRotatorQuaternion = new Quaterniond(new Vector3d(0, 0, 1), (180 * theta) / Math.PI);
            }
            break;
          // Axis 0: y_pos 0 turns about y by z_pos's sign, z_pos 0 turns about z by y_pos's sign.
          case 0: // (zy) plane move on y axis (Num 2)
            if (y_pos == 0)
            {
              theta = z_pos == -1 ? -Math.PI / 2 : Math.PI / 2;
              normalRotatorQuaternion = new Quaterniond(new Vector3d(0, 1, 0), (180 * theta) / Math.PI);
            }
            else if (z_pos == 0)
            {
              theta = y_pos == -1 ? -Math.PI / 2 : Math.PI / 2;
              normalRotatorQuaternion = new Quaterniond(new Vector3d(0, 0, 1), (180 * theta) / Math.PI);
            }
            break;
          // Axis 2: x_pos 0 turns about x by y_pos's sign, y_pos 0 turns about y by x_pos's sign.
          default: // 3 (xz) plane move on z axis (Num 1) 
            if (x_pos == 0)
            {
              theta = y_pos == -1 ? -Math.PI / 2 : Math.PI / 2;
              normalRotatorQuaternion = new Quaterniond(new Vector3d(1, 0, 0), (180 * theta) / Math.PI);
            }
            else if (y_pos == 0)
            {
              theta = x_pos == -1 ? -Math.PI / 2 : Math.PI / 2;
              normalRotatorQuaternion = new Quaterniond(new Vector3d(0, 1, 0), (180 * theta) / Math.PI);
            }
            break;
        }
      }
      // The pivot is the current mesh's box center, measured now rather than taken from the cache.
      MeshTransforms.Rotate(model, model.GetBounds().Center, normalRotatorQuaternion);
    }
    /// <summary>
    /// This method finds the first loop in the mesh Surface, where the loop is a slide of the surface of the mesh
    /// according to a plane that goes beyond the mesh on the axis determinated, this method our variable x_pos, y_pos, z_pos
    /// and axis. The method tries to find a loop that has a value between 80 and 100, this values where discovered on the GetArea
    /// method of the Polygon2dHalf class. If the loop is found, the method retunr true and the loop is injected into the 
    /// variable, otherwise the method returns false and the loop variable is left unchanged
    /// </summary>
    /// <param name="loop">Polygon2dHalf with the loop where the molar is</param>
    /// <returns>if the loops was founded</returns>
    private bool first_possible_molar(ref Polygon2dHalf loop)
    {
      // Sweeps planes perpendicular to the axis in 0.15 steps from 1.5 inside a face and takes the
      // first cross-section polygon with area between 80 and 100 whose center lies within 0.75 of
      // half the box diagonal from a reference point.
      AxisAlignedBox3d box;
      if (boundingBoxState != BBState.NullValue)
      {
        box = modelBoundingBox;
      }
      else
      {
        box = GetBoundingBox();
        boundingBoxState = BBState.Computed;
      }
      if (!position_founded) position_founded = _GetMeshPosition();
      // radio is half the box diagonal: a diagonal of 80 gives 40, so candidate centers must lie
      // within 30 of a reference point.
      double radio = box.DiagonalLength / 2;
      Vector3d normal, start, end;
      bool finished = true;
      bool found_position = false;
      double y_coord;
      double x_coord;
      double z_coord;
      Vector3d p1, p2, p3, p4, p5, p6, p7, p8;
      double plane_split;
      Plane3d inner;
      List<Polygon2dHalf> answer;
      if(position_founded)
      {
        switch (axis)
        {
          case 1: // (xy) plane
            plane_split = y_pos < 0 ? - 1.5: 1.5;
            normal = z_pos < 0 ? new Vector3d(box.Max.x, box.Max.y + plane_split, box.Max.z) : new Vector3d(box.Min.x, box.Min.y + plane_split, box.Min.z);
            start = new Vector3d(normal.x - 0.5, normal.y, normal.z);
            end = new Vector3d(normal.x, normal.y, normal.z - 0.5);
            // p1 and p2 end a box edge lying in the face the sweep starts from, on the z face
            // picked by z_pos or the x face picked by x_pos; a candidate's center must be near one
            // of them.
            y_coord = y_pos < 0 ? box.Max.y : box.Min.y;
            if (x_pos == 0)
            {
              z_coord = z_pos < 0 ? box.Max.z : box.Min.z;
              p1 = new Vector3d(box.Min.x, y_coord, z_coord);
              p2 = new Vector3d(box.Max.x, y_coord, z_coord);
            }
            else
            {
              x_coord = x_pos < 0 ? box.Max.x : box.Min.x;
              p1 = new Vector3d(x_coord, y_coord, box.Min.z);
              p2 = new Vector3d(x_coord, y_coord, box.Max.z);
            }

            inner = new Plane3d(normal, start, end);
            // The sweep continues while the plane is still inside the box.
            finished = y_pos < 0 ? inner.Point.y > box.Min.y : inner.Point.y < box.Max.y ;
            while (finished)
            {
              // Each pass collects the polygons of the current plane and advances the plane before
              // testing them, so the polygons tested belong to the plane before the step.
              answer = MeshUtil.MeshPlaneIntersection(Model, inner, axis).Polygons;

              plane_split = y_pos < 0 ? plane_split - 0.15 : plane_split + 0.15;
              // y_pos below 0 walks down from Max.y, otherwise up from Min.y: with Max.y 30 the
              // planes after the first are at 28.35, 28.2 and so on.
              normal = y_pos < 0 ? new Vector3d(box.Max.x, box.Max.y + plane_split, box.Max.z) : new Vector3d(box.Min.x, box.Min.y + plane_split, box.Min.z);
              start = new Vector3d(normal.x - 0.5, normal.y, normal.z);
              end = new Vector3d(normal.x, normal.y, normal.z - 0.5);
              inner = new Plane3d(normal, start, end);
              // The single & evaluates both sides but stops the scan once found_position is set,
              // so the first qualifying polygon wins.
              for (int j = 0; j < answer.Count & !found_position; j++)
              {
                if (answer[j].Area > 80 && answer[j].Area < 100 &&
                  (answer[j].GeometricCenter().Distance(p1) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p2) < radio * 0.75))
                {
                  // The match is written to the console with its index and area.
                  Console.WriteLine("Founded possible loop {0} with Area {1}", j, answer[j].Area);
                  found_position = true;
                  loop = answer[j];
                }
              }
              if (found_position == false)
                finished = y_pos < 0 ? inner.Point.y > box.Min.y : inner.Point.y < box.Max.y;
              else
                finished = false;
            }
            break;
          case 0: // (zy) plane
            // Axis 0 sweeps along x in the same way, from Max.x when x_pos is negative and from
            // Min.x otherwise.
            plane_split = x_pos < 0 ? - 1.5: 1.5;
            normal = x_pos < 0 ? new Vector3d(box.Max.x + plane_split, box.Max.y, box.Max.z) : new Vector3d(box.Min.x + plane_split, box.Min.y, box.Min.z);
            start = new Vector3d(normal.x, normal.y - 0.5, normal.z);
            end = new Vector3d(normal.x, normal.y, normal.z - 0.5);
            x_coord = x_pos < 0 ? box.Max.x : box.Min.x;
            if (y_pos == 0)
            {
              z_coord = z_pos < 0 ? box.Max.z : box.Min.z;
              p1 = new Vector3d(x_coord, box.Max.y, z_coord);
              p2 = new Vector3d(x_coord, box.Min.y, z_coord);
            }
            else
            {
              y_coord = y_pos < 0 ? box.Max.y : box.Min.y;
              p1 = new Vector3d(x_coord, y_coord, box.Max.z);
              p2 = new Vector3d(x_coord, y_coord, box.Min.z);
            }
            inner = new Plane3d(normal, start, end);
            finished = x_pos < 0 ? inner.Point.x > box.Min.x : inner.Point.x < box.Max.x;
            while(finished)
            {
              answer = MeshUtil.MeshPlaneIntersection(Model, inner, axis).Polygons;

              plane_split = x_pos < 0 ? plane_split - 0.15 : plane_split + 0.15;
              normal = x_pos < 0 ? new Vector3d(box.Max.x + plane_split, box.Max.y, box.Max.z) : new Vector3d(box.Min.x + plane_split, box.Min.y, box.Min.z);
              start = new Vector3d(normal.x, normal.y - 0.5, normal.z);
              end = new Vector3d(normal.x, normal.y, normal.z - 0.5);
              inner = new Plane3d(normal, start, end);
              for (int j = 0; j < answer.Count & !found_position; j++)
              {
                if (answer[j].Area > 80 && answer[j].Area < 100 &&
                  (answer[j].GeometricCenter().Distance(p1) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p2) < radio * 0.75))
                {
                  Console.WriteLine("Founded possible loop {0} with Area {1}", j, answer[j].Area);
                  found_position = true;
                  loop = answer[j];
                }
              }
              if (found_position == false)
                finished = x_pos < 0 ? inner.Point.x > box.Min.x  : inner.Point.x < box.Max.x;
              else
                finished = false;
            }
            break;
          default: // (xz) plane
            // Axis 2 sweeps along z, from Max.z when z_pos is negative and from Min.z otherwise.
            plane_split = z_pos < 0 ? - 1.5: 1.5;
            normal = z_pos < 0 ? new Vector3d(box.Max.x, box.Max.y, box.Max.z + plane_split) : new Vector3d(box.Min.x, box.Min.y, box.Min.z + plane_split);
            start = new Vector3d(normal.x - 0.5, normal.y, normal.z);
            end = new Vector3d(normal.x, normal.y - 0.5, normal.z);
            z_coord = z_pos < 0 ? box.Max.z : box.Min.z;
            if (x_pos == 0)
            {
              y_coord = y_pos < 0 ? box.Max.y : box.Min.y;
              p1 = new Vector3d(box.Min.x, y_coord, z_coord);
              p2 = new Vector3d(box.Max.x, y_coord, z_coord);
            }
            else
            {
              x_coord = x_pos < 0 ? box.Max.x : box.Min.x;
              p1 = new Vector3d(x_coord, box.Min.y, z_coord);
              p2 = new Vector3d(x_coord, box.Max.y, z_coord);
            }
            inner = new Plane3d(normal, start, end);
            finished = z_pos < 0 ? inner.Point.z > box.Min.z : inner.Point.z < box.Max.z;
            while (finished)
            {             
              PolygonCollection pmi = MeshUtil.MeshPlaneIntersection(Model, inner, axis);
              answer = pmi.Polygons;

              plane_split = z_pos < 0 ? plane_split - 0.15 : plane_split + 0.15;
              normal = z_pos < 0 ? new Vector3d(box.Max.x, box.Max.y, box.Max.z + plane_split) : new Vector3d(box.Min.x, box.Min.y, box.Min.z + plane_split);
              start = new Vector3d(normal.x - 0.5, normal.y, normal.z);
              end = new Vector3d(normal.x, normal.y - 0.5, normal.z);
              inner = new Plane3d(normal, start, end);
              for (int j = 0; j < answer.Count & !found_position; j++)
              {
                if (answer[j].Area > 80 && answer[j].Area < 100 &&
                  (answer[j].GeometricCenter().Distance(p1) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p2) < radio * 0.75))
                {
                  Console.WriteLine("Founded possible loop {0} with Area {1}", j, answer[j].Area);
                  found_position = true;
                  loop = answer[j];
                }
              }
              if (found_position == false)
                finished = z_pos < 0 ? inner.Point.z > box.Min.z : inner.Point.z < box.Max.z;
              else
                finished = false;
            }
            break;
        }
      }
      else
      {
        // Without a known position the sweep starts 1.5 below the maximum face and moves toward
        // the minimum, and a candidate may lie near any of the eight box corners.
        switch (axis)
        {
          case 1: // (xy) plane
            plane_split = 1.5; 
            normal = new Vector3d(box.Max.x, box.Max.y - plane_split, box.Max.z);
            start = new Vector3d(normal.x - 0.5, normal.y, normal.z);
            end = new Vector3d(normal.x, normal.y, normal.z - 0.5);
            p1 = new Vector3d(box.Min.x, box.Min.y, box.Min.z);
            p2 = new Vector3d(box.Min.x, box.Min.y, box.Max.z);
            p3 = new Vector3d(box.Min.x, box.Max.y, box.Min.z);
            p4 = new Vector3d(box.Min.x, box.Max.y, box.Max.z);
            p5 = new Vector3d(box.Max.x, box.Min.y, box.Min.z);
            p6 = new Vector3d(box.Max.x, box.Min.y, box.Max.z);
            p7 = new Vector3d(box.Max.x, box.Max.y, box.Min.z);
            p8 = new Vector3d(box.Max.x, box.Max.y, box.Max.z);
            inner = new Plane3d(normal, start, end);
            while (inner.Point.y > box.Min.y && !found_position)
            {
              answer = MeshUtil.MeshPlaneIntersection(Model, inner, axis).Polygons;
              
              plane_split += 0.15;
              normal = new Vector3d(box.Max.x, box.Max.y - plane_split, box.Max.z);
              start = new Vector3d(normal.x - 0.5, normal.y, normal.z);
              end = new Vector3d(normal.x, normal.y, normal.z - 0.5);
              inner = new Plane3d(normal, start, end);
              for (int j = 0; j < answer.Count & !found_position; j++)
              {
                if (answer[j].Area > 80 && answer[j].Area < 100 &&
                  (answer[j].GeometricCenter().Distance(p1) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p2) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p3) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p4) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p5) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p6) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p7) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p8) < radio * 0.75))
                {
                  Console.WriteLine("Founded possible loop {0} with Area {1}", j, answer[j].Area);
                  found_position = true;
                  loop = answer[j];
                }
              }
            }
            break;
          case 0:// (zy) plane
            plane_split = 1.5;
            normal = new Vector3d(box.Max.x - plane_split, box.Max.y , box.Max.z);
            start = new Vector3d(normal.x, normal.y - 0.5, normal.z);
            end = new Vector3d(normal.x, normal.y, normal.z - 0.5);
            p1 = new Vector3d(box.Min.x, box.Min.y, box.Min.z);
            p2 = new Vector3d(box.Min.x, box.Min.y, box.Max.z);
            p3 = new Vector3d(box.Min.x, box.Max.y, box.Min.z);
            p4 = new Vector3d(box.Min.x, box.Max.y, box.Max.z);
            p5 = new Vector3d(box.Max.x, box.Min.y, box.Min.z);
            p6 = new Vector3d(box.Max.x, box.Min.y, box.Max.z);
            p7 = new Vector3d(box.Max.x, box.Max.y, box.Min.z);
            p8 = new Vector3d(box.Max.x, box.Max.y, box.Max.z);
            inner = new Plane3d(normal, start, end);
            while (inner.Point.x > box.Min.x && !found_position)
            {
              answer = MeshUtil.MeshPlaneIntersection(Model, inner, axis).Polygons;
              
              plane_split += 0.15;
              normal = new Vector3d(box.Max.x - plane_split, box.Max.y , box.Max.z);
              start = new Vector3d(normal.x, normal.y - 0.5, normal.z);
              end = new Vector3d(normal.x, normal.y, normal.z - 0.5);
              inner = new Plane3d(normal, start, end);
              for (int j = 0; j < answer.Count & !found_position; j++)
              {
                if (answer[j].Area > 80 && answer[j].Area < 100 &&
                  (answer[j].GeometricCenter().Distance(p1) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p2) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p3) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p4) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p5) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p6) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p7) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p8) < radio * 0.75))
                {
                  Console.WriteLine("Founded possible loop {0} with Area {1}", j, answer[j].Area);
                  found_position = true;
                  loop = answer[j];
                }
              }
            }
            break;
          default: // (xz) plane
            plane_split = 1.5;
            normal = new Vector3d(box.Max.x, box.Max.y, box.Max.z - plane_split);
            start = new Vector3d(normal.x - 0.5, normal.y, normal.z);
            end = new Vector3d(normal.x, normal.y - 0.5, normal.z);
            p1 = new Vector3d(box.Min.x, box.Min.y, box.Min.z);
            p2 = new Vector3d(box.Min.x, box.Min.y, box.Max.z);
            p3 = new Vector3d(box.Min.x, box.Max.y, box.Min.z);
            p4 = new Vector3d(box.Min.x, box.Max.y, box.Max.z);
            p5 = new Vector3d(box.Max.x, box.Min.y, box.Min.z);
            p6 = new Vector3d(box.Max.x, box.Min.y, box.Max.z);
            p7 = new Vector3d(box.Max.x, box.Max.y, box.Min.z);
            p8 = new Vector3d(box.Max.x, box.Max.y, box.Max.z);
            inner = new Plane3d(normal, start, end);
            while (inner.Point.z > box.Min.z && !found_position)
            {             
              List<Polygon2dHalf> pmi = MeshUtil.MeshPlaneIntersection(Model, inner, axis).Polygons;
              answer = pmi;
              
              plane_split += 0.15;
              normal = new Vector3d(box.Max.x, box.Max.y, box.Max.z - plane_split);
              start = new Vector3d(normal.x - 0.5, normal.y, normal.z);
              end = new Vector3d(normal.x, normal.y - 0.5, normal.z);
              inner = new Plane3d(normal, start, end);
              for (int j = 0; j < answer.Count & !found_position; j++)
              {
                if (answer[j].Area > 80 && answer[j].Area < 100 &&
                  (answer[j].GeometricCenter().Distance(p1) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p2) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p3) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p4) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p5) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p6) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p7) < radio * 0.75 ||
                  answer[j].GeometricCenter().Distance(p8) < radio * 0.75))
                {
                  Console.WriteLine("Founded possible loop {0} with Area {1}", j, answer[j].Area);
                  found_position = true;
                  loop = answer[j];
                }
              }
            }
            break;
        }      
      }      
      // When false, loop is left as passed in.
      return found_position;
    }
    /// <summary>
    /// This method adds a base to the mesh, where the base stretch does not 
    /// overlaps the mesh. The size of each side was setted by the option maked
    /// to the client
    /// </summary>
    /// <returns>if the mesh has already a position</returns>
    private bool addVerticalBase()
    {
      // Reshapes the local box into a slab against one face, trims or shifts it along the other
      // axes, and merges it into the model as a closed box mesh.
      AxisAlignedBox3d box;
      if (boundingBoxState != BBState.NullValue)
      {
        box = modelBoundingBox;
      }
      else
      {
        box = GetBoundingBox();
        boundingBoxState = BBState.Computed;
      }
      if (!position_founded) position_founded = _GetMeshPosition();
      DMesh3 temp;
      // front, back and sides are the slab thicknesses, 1.5 each.
      double front = 1.5;
      double back = 1.5;
      double sides = 1.5;
      if (position_founded)
      {
        switch (axis)
        {
          case 1: // (xy) plane
            if (x_pos == 0)
            {
              if (z_pos > 0)
              {
                // With z_pos above 0 the slab runs from Min.z to Min.z + 1.5, otherwise from Max.z
                // - 1.5 to Max.z; extents read after this see the narrowed box.
                box.Max.Set(box.Max.x, box.Max.y, box.Min.z + back);
              }
              else
              {
                box.Min.Set(box.Min.x, box.Min.y, box.Max.z - back);
              }
              if (y_pos < 0)
              {
                // y_pos below 0 keeps the lower half in y and trims 1% of the width from each x
                // end.
                box.Max.Set(box.Max.x - box.Width * 0.01, box.Max.y - box.Height / 2, box.Max.z);
                box.Min.Set(box.Min.x + box.Width * 0.01, box.Min.y, box.Min.z);
              }
              else
              {
                // Depth here is the 1.5 slab set above, so Min.y drops by 0.75, and x grows by 1%
                // of the width on each side.
                box.Min.Set(box.Min.x - box.Width * 0.01, box.Min.y - box.Depth / 2, box.Min.z);
                box.Max.Set(box.Max.x + box.Width * 0.01, box.Max.y, box.Max.z);
              }
            }
            else
            {
              if (x_pos > 0)
              {
                // With x_pos set, the slab is 1.5 thick against Min.x or Max.x instead.
                box.Max.Set(box.Min.x + sides, box.Max.y, box.Max.z);
              }
              else
              {
                box.Min.Set(box.Max.x - sides, box.Min.y, box.Min.z);
              }
              if (y_pos < 0)
              {
                // Depth is still the full box depth here, so the top y bound drops by half of it,
                // and z is trimmed by about 1% of the depth at each end.
                box.Max.Set(box.Max.x, box.Max.y - box.Depth / 2, box.Max.z - box.Depth * 0.01);
                box.Min.Set(box.Min.x, box.Min.y, box.Min.z + box.Depth * 0.01);
              }
              else
              {
                box.Min.Set(box.Min.x, box.Min.y - box.Depth / 2, box.Min.z - box.Depth * 0.01);
                box.Max.Set(box.Max.x, box.Max.y, box.Max.z + box.Depth * 0.01);
              }
            }

            // The reshaped box becomes a closed 12-triangle mesh merged into the model, after
            // which the model is wrapped anew.
            temp = generate_mesh_from_box(box);
            model.Merge(temp);
            model = new DMesh3Splitteable((DMesh3)model, true);
            break;
          case 0: // (zy) plane
            if (y_pos == 0)
            {
              if (z_pos > 0)
              {
                box.Max.Set(box.Max.x, box.Max.y, box.Min.z + back);
              }
              else
              {
                box.Min.Set(box.Min.x, box.Min.y, box.Max.z - back);
              }
              if (x_pos < 0)
              {
                box.Max.Set(box.Max.x - box.Width / 2, box.Max.y - box.Height * 0.01, box.Max.z);
                box.Min.Set(box.Min.x, box.Min.y + box.Height * 0.01, box.Min.z);
              }
              else
              {
                box.Min.Set(box.Min.x - box.Depth / 2, box.Min.y - box.Width * 0.01, box.Min.z);
                box.Max.Set(box.Max.x, box.Max.y + box.Width * 0.01, box.Max.z);
              }
            }
            else
            {
              if (y_pos > 0)
              {
                // Axis 0 with y_pos set: the slab is 1.5 thick against Min.y or Max.y.
                box.Max.Set(box.Max.x, box.Min.y + front, box.Max.z);
              }
              else
              {
                box.Min.Set(box.Min.x, box.Max.y - front, box.Min.z);
              }
              if (x_pos < 0)
              {
                box.Max.Set(box.Max.x - box.Width / 2, box.Max.y, box.Max.z - box.Depth * 0.01);
                box.Min.Set(box.Min.x, box.Min.y, box.Min.z + box.Height * 0.01);
              }
              else
              {
                box.Min.Set(box.Min.x - box.Depth / 2, box.Min.y, box.Min.z - box.Height * 0.01);
                box.Max.Set(box.Max.x, box.Max.y, box.Max.z + box.Height * 0.01);
              }
            }

            temp = generate_mesh_from_box(box);
            model.Merge(temp);
            model = new DMesh3Splitteable((DMesh3)model, true);
            break;
          default: // (xz) plane move on z axis
            // Axis 2: the slab lies against a y face when x_pos is 0 and against an x face
            // otherwise, and z is then adjusted by half the depth according to z_pos.
            if (x_pos == 0)
            {
              if (y_pos > 0)
              {
                box.Max.Set(box.Max.x, box.Min.y + front, box.Max.z);
              }
              else
              {
                box.Min.Set(box.Min.x, box.Max.y - front, box.Min.z);
              }
              if (z_pos < 0)
              {
                box.Max.Set(box.Max.x - box.Width * 0.01, box.Max.y, box.Max.z - box.Depth / 2);
                box.Min.Set(box.Min.x + box.Width * 0.01, box.Min.y, box.Min.z);
              }
              else
              {
                box.Min.Set(box.Min.x - box.Width * 0.01, box.Min.y, box.Min.z - box.Depth / 2);
                box.Max.Set(box.Max.x + box.Width * 0.01, box.Max.y, box.Max.z);
              }
            }
            else
            {
              if (x_pos > 0)
              {
                box.Max.Set(box.Min.x + sides, box.Max.y, box.Max.z);
              }
              else
              {
                box.Min.Set(box.Max.x - sides, box.Min.y, box.Min.z);
              }
              if (z_pos < 0)
              {
                box.Max.Set(box.Max.x, box.Max.y - box.Height * 0.01, box.Max.z - box.Depth / 2);
                box.Min.Set(box.Min.x, box.Min.y + box.Height * 0.01, box.Min.z);
              }
              else
              {
                box.Min.Set(box.Min.x, box.Min.y - box.Height * 0.01, box.Min.z - box.Depth / 2);
                box.Max.Set(box.Max.x, box.Max.y + box.Height * 0.01, box.Max.z);
              }
            }

            temp = generate_mesh_from_box(box);
            model.Merge(temp);
            model = new DMesh3Splitteable((DMesh3)model, true);
            break;
        }
      }
      // Returns the position flag; the base is merged only when it is true.
      return position_founded;
    }
    /// <summary>
    /// Method that calculates the actual mesh width depending on the mesh position
    /// determined with a variable position_founded
    /// </summary>
    /// <param name="p">Point of minimal distance</param>
    /// <param name="edge">Point where the minimal distance was calculated</param>
    /// <param name="p1">point 1</param>
    /// <param name="p2">point 2</param>
    /// <returns>the magnitude of the minimal distance between 2 points</returns>
    private double actual_width(Vector3d p, int edge, ref Vector3d p1, ref Vector3d p2)
    {
      // Casts 1000-unit rays both ways from p along z (edge 2), y (edge 1) or x (any other value)
      // and returns the closest distance between a hit on one side and a hit on the other, with
      // that pair in p1 and p2; when either side has no hit it returns double.MaxValue and leaves
      // p1 and p2 unchanged.
      Vector3d start, end;
      List<Vector3d> n1 = new List<Vector3d>();
      List<Vector3d> n2 = new List<Vector3d>();
      double answer = 0;
      switch (edge)
      {
        case 2:
          start = new Vector3d(p.x, p.y, p.z + 1000);
          end = new Vector3d(p.x, p.y, p.z - 1000);
          break;
        case 1:
          start = new Vector3d(p.x, p.y + 1000, p.z);
          end = new Vector3d(p.x, p.y - 1000, p.z);
          break;
        default:
          start = new Vector3d(p.x + 1000, p.y, p.z);
          end = new Vector3d(p.x - 1000, p.y, p.z);
          break;
      }
      int ninters = MeshUtil.FindAllIntersections(model, p, start, ref n1);
      int ninters2 = MeshUtil.FindAllIntersections(model, p, end, ref n2);
      answer = minimal_distance(n1, n2, ref p1, ref p2);
      return answer;
    }
    /// <summary>
    /// Using the box, this method create a new mesh with the 8 vertex and 12 triangles,
    /// that conforma a box.
    /// This method is to create a mesh with a position of the axis respect to the center
    /// of the bounding box
    /// </summary>
    /// <param name="box">Bounding box</param>
    /// <returns>the box mesh</returns>
    private DMesh3 generate_mesh_from_box(AxisAlignedBox3d box)
    {
      // v0 to v3 are the corners at Min.y and v4 to v7 those at Max.y, listed in matching order
      // around the box.
      DMesh3 r = new DMesh3(true, false, false);
      int v0 = r.AppendVertex(new Vector3d(box.Min.x,box.Min.y,box.Min.z));
      int v1 = r.AppendVertex(new Vector3d(box.Max.x, box.Min.y, box.Min.z));
      int v2 = r.AppendVertex(new Vector3d(box.Max.x, box.Min.y, box.Max.z));
      int v3 = r.AppendVertex(new Vector3d(box.Min.x, box.Min.y, box.Max.z));
      int v4 = r.AppendVertex(new Vector3d(box.Min.x, box.Max.y, box.Min.z));
      int v5 = r.AppendVertex(new Vector3d(box.Max.x, box.Max.y, box.Min.z));
      int v6 = r.AppendVertex(new Vector3d(box.Max.x, box.Max.y, box.Max.z));
      int v7 = r.AppendVertex(new Vector3d(box.Min.x, box.Max.y, box.Max.z));
      // Two triangles per face, wound so the cross-product normal points outward: (v0, v1, v2)
      // gives a normal along -y on the Min.y face and (v1, v5, v6) one along +x on the Max.x face.
      r.AppendTriangle(v0,v1,v2);
      r.AppendTriangle(v0, v2, v3);
      r.AppendTriangle(v1, v5, v6);
      r.AppendTriangle(v1, v6, v2);
      r.AppendTriangle(v5, v4, v7);
      r.AppendTriangle(v5, v7, v6);
      r.AppendTriangle(v4, v0, v3);
      r.AppendTriangle(v4, v3, v7);
      r.AppendTriangle(v3, v2, v6);
      r.AppendTriangle(v3, v6, v7);
      r.AppendTriangle(v0, v4, v5);
      r.AppendTriangle(v0, v5, v1);
      return r;
    }
    /// <summary>
    /// Calculate the minimal distance between 2 lists of points
    /// </summary>
    /// <param name="l1">List of Vector3d points 1</param>
    /// <param name="l2">List of Vector3d points 2</param>
    /// <param name="p1">Point in l1 where the min distance is</param>
    /// <param name="p2">Point in l2 where the min distance is</param>
    /// <returns>the minimal distance</returns>
    private double minimal_distance(List<Vector3d> l1, List<Vector3d> l2, ref Vector3d p1, ref Vector3d p2)
    {
      // Every pair is compared, so the cost is the product of the list sizes; with either list
      // empty it returns double.MaxValue and leaves p1 and p2 as they were.
      double val;
      double min_val = double.MaxValue;
      for(int i = 0; i < l1.Count; i++)
      {
        for(int j = 0; j < l2.Count; j++)
        {
          val = l1[i].Distance(l2[j]);
          // Only a strictly smaller distance replaces the best, so ties keep the first pair found.
          if (val < min_val)
          {
            min_val = val;
            p1 = l1[i];
            p2 = l2[j];
          }
        }
      }
      return min_val;
    }  
    /// <summary>
    /// Checks which one of the four ray directions has no intersection while the others have more than one
    /// </summary>
    /// <param name="a">intersections at the first direction +</param>
    /// <param name="b">intersections at the first direction -</param>
    /// <param name="c">intersections at the second direction +</param>
    /// <param name="d">intersections at the second direction -</param>
    /// <param name="i">direction without intersections (1) (2) (3) (4), unchanged when none</param>
    /// <returns>if one direction without intersections was founded</returns>
    private bool check_count(int a, int b, int c, int d, ref int  i)
    {
      // Exactly one count must be zero and the other three at least 2: (0, 2, 3, 2) returns true
      // with i = 1, while (0, 1, 2, 2) and (0, 0, 2, 2) return false and leave i unchanged.
      if(a == 0 && b > 1 && c > 1 && d > 1)
      {
        i = 1;
        return true;
      }
      else if (a > 1 && b == 0 && c > 1 && d > 1)
      {
        i =  2;
        return true;
      }
      else if(a > 1 && b > 1 && c == 0 && d > 1)
      {
        i =  3;
        return true;
      }
      else if(a > 1 && b > 1 && c > 1 && d == 0)
      {
        i =  4;
        return true;
      }
      else
      {
        return false;
      }
    }
    #endregion
  }
}

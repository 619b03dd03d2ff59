using System.Linq;
using g3;
using GarroTor;
using Xunit;

public class PathTests
{
    // A flat 4 x 4 grid of unit squares in the XY plane (vertex i*5+j at (j, i, 0)), each square cut along its
    // rising diagonal, plus one triangle (vertices 25 to 27) apart from it.
    static DMesh3 Grid()
    {
        var m = new DMesh3();
        for (int i = 0; i < 5; i++)
            for (int j = 0; j < 5; j++)
                m.AppendVertex(new Vector3d(j, i, 0));
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                int a = i * 5 + j;
                m.AppendTriangle(a, a + 1, a + 6);
                m.AppendTriangle(a, a + 6, a + 5);
            }
        int b = m.AppendVertex(new Vector3d(10, 0, 0));
        m.AppendVertex(new Vector3d(11, 0, 0));
        m.AppendVertex(new Vector3d(10, 1, 0));
        m.AppendTriangle(b, b + 1, b + 2);
        return m;
    }

    static double Length(System.Collections.Generic.List<System.Tuple<int, int, Vector3d>> path) =>
        path.Zip(path.Skip(1), (p, q) => p.Item3.Distance(q.Item3)).Sum();

    [Fact]
    public void EdgePathFollowsMeshEdgesToTheGoal()
    {
        var mesh = Grid();
        // Vertex 0 to vertex 13 = (3, 2): two diagonals and one side are the shortest walk along edges.
        var path = GeodesicTools.GetPath(mesh, 0, 13);
        Assert.Equal(0, path.First().Item1);
        Assert.Equal(13, path.Last().Item1);
        // Each step names the edge that joins it to the step before.
        foreach (var (prev, step) in path.Zip(path.Skip(1), (p, q) => (p.Item1, q)))
            Assert.Equal(new[] { prev, step.Item1 }.OrderBy(v => v), new[] { mesh.GetEdgeV(step.Item2).a, mesh.GetEdgeV(step.Item2).b }.OrderBy(v => v));
        Assert.Equal(2 * System.Math.Sqrt(2) + 1, Length(path), 9);
        // On a 3 x 3 grid with raised vertices a cheaper route reaches nodes already queued; the shortest walk still wins.
        var z = new double[] { 2, 0, 3, 0, 2, 0, 0, 0, 0 };
        var hilly = new DMesh3();
        for (int v = 0; v < 9; v++)
            hilly.AppendVertex(new Vector3d(v % 3, v / 3, z[v]));
        foreach (int a in new[] { 0, 1, 3, 4 })
        {
            hilly.AppendTriangle(a, a + 1, a + 4);
            hilly.AppendTriangle(a, a + 4, a + 3);
        }
        path = GeodesicTools.GetPath(hilly, 3, 2);
        Assert.Equal(new[] { 3, 7, 8, 5, 2 }, path.Select(p => p.Item1));
        Assert.Equal(6.576491, Length(path), 6);
    }

    [Fact]
    public void ExactPathCrossesFacesAndIsShorter()
    {
        var mesh = Grid();
        var path = GeodesicTools.GetExactPath(mesh, 0, 13);
        Assert.Equal(0, path.First().Item1);
        Assert.Equal(13, path.Last().Item1);
        Assert.True(mesh.GetVertex(13).Distance(path.Last().Item3) < 1e-9);
        // On a flat mesh the geodesic is the straight segment, which the path on 20 points per edge comes close to.
        double straight = mesh.GetVertex(0).Distance(mesh.GetVertex(13));
        Assert.InRange(Length(path), straight, straight + 0.05);
        Assert.Contains(path, p => p.Item1 == -1);
    }

    [Fact]
    public void UnreachableGoalGivesEmptyPaths()
    {
        var mesh = Grid();
        Assert.Empty(GeodesicTools.GetPath(mesh, 0, 26));
        Assert.Empty(GeodesicTools.GetExactPath(mesh, 0, 26));
    }
}

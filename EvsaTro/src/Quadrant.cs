/*
 * Six side labels: plain right and left, then right and left for upper and lower.
 */
namespace EvsaTro
{
    /// <summary>
    /// Members take values 0 to 5 in the order written, so Right is 0, UpperRight 2 and LowerLeft
    /// 5.
    /// </summary>
    public enum Quadrant { Right, Left, UpperRight, UpperLeft, LowerRight, LowerLeft }
}

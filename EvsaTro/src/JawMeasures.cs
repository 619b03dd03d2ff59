/*
 * Pairs a length value, held in Legth, with a name.
 */
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;

internal class JawMeasures
{
    public double Legth { get; set; }
    public string Name { get; set; }
}

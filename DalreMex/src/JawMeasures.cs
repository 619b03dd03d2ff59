/// <summary>
/// Pairs a name with a double; internal, since no access modifier is given.
/// </summary>
class JawMeasures
{
    public double Legth { get; set; }
    public string Name { get; set; }
}

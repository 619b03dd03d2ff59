// Stand-in for the RP.MathSlim library, written from the project's calls: the type the alias
// `using Vector3 = RP.MathSlim.Math3.Vector3;` names (the alias is never used, so the type has no members).
namespace RP.MathSlim.Math3
{
    public struct Vector3
    {
    }
}

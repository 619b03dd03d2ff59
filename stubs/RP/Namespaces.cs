// Stand-in for the RP libraries, written from the project's calls: the namespaces the code only imports.
// RP.Math.Vector3 is a namespace here because four files import it with `using RP.Math.Vector3;`; the one caller that
// writes `new RP.Math.Vector3(x, y, z)` as a type cannot compile against it and has to be changed at the caller.
// Each namespace holds only an internal marker class: a namespace without types does not exist for the projects
// that reference this assembly, and an internal class adds no name they can use.
namespace RP.Math { internal static class NamespaceMarker { } }
namespace RP.Math.Vector3 { internal static class NamespaceMarker { } }
namespace RP.Math.G3Extensions { internal static class NamespaceMarker { } }
namespace RP.MathSlim { internal static class NamespaceMarker { } }
namespace RP.MathSlim.Math3 { internal static class NamespaceMarker { } }
namespace RP.MathSlim.ArrayFunctions { internal static class NamespaceMarker { } }
namespace RP.SmileLink.Processing { internal static class NamespaceMarker { } }
namespace RP.UI { internal static class NamespaceMarker { } }
namespace RP.UI.WPF.Interfaces { internal static class NamespaceMarker { } }

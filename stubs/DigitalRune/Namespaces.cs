// Stand-in for DigitalRune, written from the project's calls: namespaces the code only imports.
// Each namespace holds only an internal marker class: a namespace without types does not exist for the projects
// that reference this assembly, and an internal class adds no name they can use.
namespace DigitalRune.Areas { internal static class NamespaceMarker { } }
namespace DigitalRune.Geometry.Collections { internal static class NamespaceMarker { } }
namespace DigitalRune.Mathematics.Interpolation { internal static class NamespaceMarker { } }
namespace DigitalRune.Mathematics.Status { internal static class NamespaceMarker { } }

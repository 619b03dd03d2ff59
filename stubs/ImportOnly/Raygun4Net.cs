// Stand-in for Mindscape.Raygun4Net (and Raygun4Net.WPF), written from the project's calls: imported only.
// Each namespace holds only an internal marker class: a namespace without types does not exist for the projects
// that reference this assembly, and an internal class adds no name they can use.
namespace Mindscape.Raygun4Net { internal static class NamespaceMarker { } }
namespace Mindscape.Raygun4Net.Builders { internal static class NamespaceMarker { } }
namespace Raygun4Net.WPF { internal static class NamespaceMarker { } }

// Stand-in for Microsoft.Bcl.Async, written from the project's calls: namespaces the code only imports.
// Each namespace holds only an internal marker class: a namespace without types does not exist for the projects
// that reference this assembly, and an internal class adds no name they can use.
namespace Microsoft.Threading { internal static class NamespaceMarker { } }
namespace Microsoft.Threading.Tasks { internal static class NamespaceMarker { } }
namespace Microsoft.Runtime.CompilerServices { internal static class NamespaceMarker { } }

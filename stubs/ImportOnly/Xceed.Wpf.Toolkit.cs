// Stand-in for Xceed.Wpf.Toolkit, written from the project's calls: imported only (its MessageBox and other types
// would clash with WPF's in the importing file, so none is declared).
// Each namespace holds only an internal marker class: a namespace without types does not exist for the projects
// that reference this assembly, and an internal class adds no name they can use.
namespace Xceed.Wpf.Toolkit { internal static class NamespaceMarker { } }

// Stand-in for ColorPickerWPF, written from the project's calls: imported only.
// Each namespace holds only an internal marker class: a namespace without types does not exist for the projects
// that reference this assembly, and an internal class adds no name they can use.
namespace ColorPickerWPF { internal static class NamespaceMarker { } }

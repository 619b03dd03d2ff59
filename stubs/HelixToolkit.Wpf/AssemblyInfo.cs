// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// The XAML namespace the project's pages use, and the namespaces that are only imported. Those hold nothing
// but one internal marker type each (a namespace with no type does not exist for other assemblies); no public
// name in them can collide with WPF or HelixToolkit.Wpf names in the importing files.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]
[assembly: XmlnsPrefix("http://helix-toolkit.org/wpf", "h")]

namespace HelixToolkit.Geometry { internal static class NamespaceMarker { } }
namespace HelixToolkit.Wpf.Conversions { internal static class NamespaceMarker { } }
namespace HelixToolkit.Wpf.Text { internal static class NamespaceMarker { } }
namespace HelixToolkit.Wpf.SharpDX { internal static class NamespaceMarker { } }

// Namespaces the application imports from this library but takes no type from. Each holds only an internal
// marker class: a namespace without types does not exist for the projects that reference this assembly.
namespace GarroTor.Analytics { internal static class NamespaceMarker { } }
namespace GarroTor.Artemis.Models { internal static class NamespaceMarker { } }
namespace GarroTor.Azure { internal static class NamespaceMarker { } }
namespace GarroTor.BlockInfrastructure { internal static class NamespaceMarker { } }
namespace GarroTor.Coupon { internal static class NamespaceMarker { } }
namespace GarroTor.DataOps { internal static class NamespaceMarker { } }
namespace GarroTor.DigitalRune { internal static class NamespaceMarker { } }
namespace GarroTor.Excel { internal static class NamespaceMarker { } }
namespace GarroTor.Exceptions { internal static class NamespaceMarker { } }
namespace GarroTor.Extensions { internal static class NamespaceMarker { } }
namespace GarroTor.GalronexEventArgs.EventArgs { internal static class NamespaceMarker { } }
namespace GarroTor.GalronexEx { internal static class NamespaceMarker { } }
namespace GarroTor.GalronexLoggging { internal static class NamespaceMarker { } }
namespace GarroTor.GalronexToolBox { internal static class NamespaceMarker { } }
namespace GarroTor.Gcode { internal static class NamespaceMarker { } }
namespace GarroTor.Helpers { internal static class NamespaceMarker { } }
namespace GarroTor.Interfaces { internal static class NamespaceMarker { } }
namespace GarroTor.LocalizeExtension { internal static class NamespaceMarker { } }
namespace GarroTor.Models { internal static class NamespaceMarker { } }
namespace GarroTor.Portal.Enum { internal static class NamespaceMarker { } }
namespace GarroTor.PortalConfig { internal static class NamespaceMarker { } }
namespace GarroTor.Portals.WelteraComs { internal static class NamespaceMarker { } }
namespace GarroTor.Portals.WelteraInterface { internal static class NamespaceMarker { } }
namespace GarroTor.ToothDictionery { internal static class NamespaceMarker { } }

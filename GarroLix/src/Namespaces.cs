// Namespaces the files of this part only import: nothing in them is used, so each is declared empty here. The two
// that other parts import as well hold an internal marker class, since a namespace without a type does not exist
// for other assemblies; GarroLix.Common.Enums is the empty class a `using static` line names.
namespace TorviLio.Math { }
namespace TorviLio.Project { }
namespace GalronexApiTools { }
namespace GarroLix.Accessories { }
namespace GarroLix.Exceptions { }
namespace GarroLix.Models.ApiTools { }
namespace GarroLix.Models.DataLoader { }
namespace GarroLix.Mould { }
namespace GarroLix.Csv { }
namespace GarroLix.Low_Molars_Relationship { }
namespace GarroLix.Importer.Model_Importer { }
namespace GarroLix.Meshing { internal static class NamespaceMarker { } }
namespace GarroLix.Configuration { internal static class NamespaceMarker { } }
namespace GarroLix.Common { internal static class Enums { } }

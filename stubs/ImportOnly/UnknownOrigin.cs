// Stand-in for namespaces of unknown origin (no known package), written from the project's calls: each is only
// imported.
// Each namespace holds only an internal marker class: a namespace without types does not exist for the projects
// that reference this assembly, and an internal class adds no name they can use.
namespace ArcadCore.Services { internal static class NamespaceMarker { } }
namespace CalculatorTest { internal static class NamespaceMarker { } }
namespace Converter.Tools { internal static class NamespaceMarker { } }
namespace Dynamic { internal static class NamespaceMarker { } }
namespace ExcelCSV { internal static class NamespaceMarker { } }
namespace FonctionMesh { internal static class NamespaceMarker { } }
namespace FTP_Client { internal static class NamespaceMarker { } }
namespace GCode { internal static class NamespaceMarker { } }
namespace GCore { internal static class NamespaceMarker { } }
namespace Geo_3DStudio.SFileIO.Exceptions { internal static class NamespaceMarker { } }
namespace Geo_3DStudio.SFileIO.Writer._3MXB.ver_1_0._1.Geometry { internal static class NamespaceMarker { } }
namespace GeometryEngineNewMethods { internal static class NamespaceMarker { } }
namespace Github { internal static class NamespaceMarker { } }
namespace ImplicitHoleFiller { internal static class NamespaceMarker { } }
namespace IxteVik.DataModel { internal static class NamespaceMarker { } }
namespace IxteVikwareNS { internal static class NamespaceMarker { } }
namespace MathEngine { internal static class NamespaceMarker { } }
namespace MeshStudio.Misc { internal static class NamespaceMarker { } }
namespace MeshStudio.ModelTools { internal static class NamespaceMarker { } }
namespace MeshStudio.TextureTools { internal static class NamespaceMarker { } }
namespace MeshStudio.Usercontrols { internal static class NamespaceMarker { } }
namespace ModelsTools { internal static class NamespaceMarker { } }
namespace MouthRevealAnimation { internal static class NamespaceMarker { } }
namespace OBJ_Loader { internal static class NamespaceMarker { } }
namespace ObbeMex.Extensions { internal static class NamespaceMarker { } }
namespace ObbeMex.Modeling.VisualMesh { internal static class NamespaceMarker { } }
namespace ObbeMex.Modeling.Voronoi { internal static class NamespaceMarker { } }
namespace ObbeMexDomain.ModelState { internal static class NamespaceMarker { } }
namespace ReachFramework_patched { internal static class NamespaceMarker { } }
namespace SDKs.SoftLib { internal static class NamespaceMarker { } }
namespace SimpleVM.Dental { internal static class NamespaceMarker { } }
namespace SmileSharp.Treatments { internal static class NamespaceMarker { } }
namespace StlVisualizer { internal static class NamespaceMarker { } }
namespace ThemeManager { internal static class NamespaceMarker { } }
namespace TooltipAssist { internal static class NamespaceMarker { } }
namespace TreeviewHelper { internal static class NamespaceMarker { } }
namespace TrimLinesGenerator { internal static class NamespaceMarker { } }
namespace UniversalToolbar { internal static class NamespaceMarker { } }
namespace VGCBCT.Tools { internal static class NamespaceMarker { } }
namespace VGRendering { internal static class NamespaceMarker { } }
namespace Y3D { internal static class NamespaceMarker { } }
namespace _3DViewerViewModel.Domain { internal static class NamespaceMarker { } }
namespace r3t { internal static class NamespaceMarker { } }

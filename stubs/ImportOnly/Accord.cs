// Stand-in for Accord.Video and Accord.Video.FFMPEG, written from the project's calls: imported only, plus the type
// named by the alias `using VideoCodec = Accord.Video.FFMPEG.VideoCodec;` (the alias is never used).
// Each namespace holds only an internal marker class: a namespace without types does not exist for the projects
// that reference this assembly, and an internal class adds no name they can use.
namespace Accord.Video { internal static class NamespaceMarker { } }

namespace Accord.Video.FFMPEG
{
    public enum VideoCodec
    {
        Default,
    }
}

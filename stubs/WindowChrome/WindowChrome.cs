// Stand-in for the WPF Shell Integration Library, written from the project's calls: its WindowChrome is the one that
// WPF itself has carried since .NET 4.5, so this class only gives it the old namespace. CaptionHeight,
// GlassFrameThickness, ResizeBorderThickness and the static SetWindowChrome(Window, WindowChrome) are inherited.
namespace Microsoft.Windows.Shell
{
    public class WindowChrome : System.Windows.Shell.WindowChrome
    {
        protected override System.Windows.Freezable CreateInstanceCore() => new WindowChrome();
    }
}

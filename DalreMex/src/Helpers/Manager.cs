/*
 * Reads the bounds of the monitor a window sits on through two user32 calls. A caller first turns
 * an HWND into a monitor handle with the MonitorFromWindow extension, then passes that handle to
 * GetMonitorInfo. GetMonitorInfo fills the native struct and copies its whole-monitor and
 * work-area edges into WPF Rects unchanged, with no DPI scaling.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// The work area of the monitor that holds a window (user32).
    /// </summary>
    internal static class Manager
    {
        internal struct MonitorInfo
        {
            public Rect monitor;
            public Rect work;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// The monitor of a window handle; flags 2 = the nearest monitor.
        /// </summary>
        internal static IntPtr MonitorFromWindow(this IntPtr hwnd, int flags) => MonitorFromWindow(hwnd, (uint)flags);

        internal static MonitorInfo GetMonitorInfo(IntPtr monitor)
        {
            // The native call needs cbSize set to the struct's size before it fills anything.
            var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            GetMonitorInfo(monitor, ref info);
            return new MonitorInfo { monitor = ToRect(info.rcMonitor), work = ToRect(info.rcWork) };
        }

        /// <summary>
        /// Win32 stores edges and Rect wants a size, so Left 100 and Right 1380 give a width of
        /// 1280.
        /// </summary>
        private static Rect ToRect(RECT r) => new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }
}

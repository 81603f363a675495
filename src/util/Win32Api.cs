/*
 * Declares the Win32 calls and structures used to read a window's rectangle, find the monitor it
 * lies on, read that monitor's DPI and register a message number. A helper turns a DPI value into
 * a whole-number scale factor.
 */
using System;
using System.Runtime.InteropServices;

namespace ucplugin
{
    /// <summary>
    /// The user32 and shcore calls that place the window beside the conversation window and
    /// register the exit message.
    /// </summary>
    public static class Win32Api
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MONITORINFOEX
        {
            /// <summary>
            /// GetMonitorInfo needs cbSize to hold the structure's size before the call, so it is
            /// set when the object is created.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFOEX));
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
            /// <summary>
            /// 32 characters matches CCHDEVICENAME in the Win32 MONITORINFOEX.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        public enum Monitor_DefaultTo : uint
        {
            Null = 0,
            Primary = 1,
            Nearest = 2
        }

        public enum DpiType
        {
            Effective = 0,
            Angular = 1,
            Raw = 2
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string message);

        /// <summary>
        /// flags takes a Monitor_DefaultTo value cast to uint; with Null the call returns zero when
        /// the rectangle lies on no monitor.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromRect([In] ref RECT rect, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetMonitorInfo(IntPtr monitor, [In, Out] MONITORINFOEX info);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>
        /// Returns an HRESULT, which is 0 on success.
        /// </summary>
        [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
        private static extern int getDpiForMonitor(IntPtr monitor, DpiType dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// True when the call succeeded (S_OK).
        /// </summary>
        public static bool GetDpiForMonitor(IntPtr monitor, DpiType dpiType, out uint dpiX, out uint dpiY)
        {
            return getDpiForMonitor(monitor, dpiType, out dpiX, out dpiY) == 0;
        }

        /// <summary>
        /// dpi / 96 rounded up: 1 only at 100 % scaling.
        /// </summary>
        public static void GetScaleFactor(uint dpiX, uint dpiY, out uint scaleX, out uint scaleY)
        {
            // Adding 95 before dividing rounds up: 96 dpi gives 1, 120 dpi gives (120+95)/96 = 2,
            // 192 dpi gives 2 and 97 dpi gives 2.
            scaleX = (dpiX + 95) / 96;
            scaleY = (dpiY + 95) / 96;
        }
    }
}

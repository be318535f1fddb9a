/*
 * Joins the add-in's WPF windows to Revit's main window. AttachToRevit makes Revit's main window
 * the native owner of a window, so it stays above Revit and minimises with it. EnsureRevitEnabled
 * re-enables Revit's main window, which a closing dialog can leave disabled. Both use the main
 * window handle of the current process (Revit) and do nothing when there is none.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ALDADOR.UI.Utils
{
    public static class RevitWindowHelper
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnableWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool bEnable);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        private static IntPtr GetRevitHandle()
        {
            try
            {
                return Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        public static void EnsureRevitEnabled()
        {
            try
            {
                var handle = GetRevitHandle();
                if (handle != IntPtr.Zero && !IsWindowEnabled(handle))
                {
                    EnableWindow(handle, true);
                }
            }
            catch
            {
            }
        }

        public static void AttachToRevit(Window window)
        {
            if (window == null) return;
            try
            {
                var handle = GetRevitHandle();
                if (handle != IntPtr.Zero)
                {
                    _ = new WindowInteropHelper(window) { Owner = handle };
                }
            }
            catch
            {
            }
        }
    }
}

/*
 * Shows a native Windows error message box; on other systems, or if the call throws, it silently
 * does nothing.
 */
using System.Runtime.InteropServices;

namespace PelroLin.App;

public static class NativeDialog
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    public static void Error(string message)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { MessageBoxW(IntPtr.Zero, message, "PelroLin Crew", 0x00000010 | 0x00040000); } catch { }
    }
}

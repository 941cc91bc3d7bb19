using System.Runtime.InteropServices;

namespace WELVOLIA.Desktop.Services;

/// <summary>
/// Blinks the taskbar button, without stealing the keyboard — an alert is allowed to be
/// missed, it must not get between a nurse and what she is typing.
/// </summary>
internal static class TaskbarFlash
{
    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    public static void Flash(IntPtr window)
    {
        // cbSize must be the size of the struct, or the call is rejected.
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = window,
            // FLASHW_ALL (flash the caption and the taskbar button together) with
            // FLASHW_TIMERNOFG: it keeps blinking until the window comes to the front.
            dwFlags = 3 | 12,
            uCount = 5,
            dwTimeout = 0,
        };
        FlashWindowEx(ref info);
    }

    /// <summary>
    /// Sequential layout keeps the field order that user32 expects. Do not reorder or retype these
    /// fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}

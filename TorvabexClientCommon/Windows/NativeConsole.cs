using System.Runtime.InteropServices;

namespace Torvabex.Client.Common.Windows
{
    /// <summary>Console-mode helpers (Windows console API): Quick Edit off, and the previous mode restored.</summary>
    public static class NativeConsole
    {
        private const int STD_INPUT_HANDLE = -10;
        private const uint ENABLE_QUICK_EDIT_MODE = 0x0040;
        private const uint ENABLE_EXTENDED_FLAGS = 0x0080;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetConsoleMode")]
        private static extern bool SetConsoleModeNative(IntPtr hConsoleHandle, uint dwMode);

        /// <summary>Turns Quick Edit off, so a click cannot pause the console; the mode before comes back in <paramref name="previousMode"/>.</summary>
        public static bool DisableQuickEdit(out uint previousMode)
        {
            IntPtr handle = GetStdHandle(STD_INPUT_HANDLE);
            if (!GetConsoleMode(handle, out previousMode))
            {
                return false;
            }

            return SetConsoleModeNative(handle, (previousMode & ~ENABLE_QUICK_EDIT_MODE) | ENABLE_EXTENDED_FLAGS);
        }

        /// <summary>Sets the input mode to <paramref name="mode"/>; the mode before comes back in <paramref name="previousMode"/>.</summary>
        public static bool SetConsoleMode(uint mode, ref uint previousMode)
        {
            IntPtr handle = GetStdHandle(STD_INPUT_HANDLE);
            if (!GetConsoleMode(handle, out previousMode))
            {
                return false;
            }

            return SetConsoleModeNative(handle, mode);
        }
    }
}

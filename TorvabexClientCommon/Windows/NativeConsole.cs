using System.Runtime.InteropServices;

namespace Torvabex.Client.Common.Windows
{
    /// <summary>Console input-mode helpers: turn Quick Edit off (a click then cannot pause the program) and restore a mode.</summary>
    public static class NativeConsole
    {
        private const int STD_INPUT_HANDLE = -10;
        private const uint ENABLE_QUICK_EDIT_MODE = 0x0040;
        private const uint ENABLE_EXTENDED_FLAGS = 0x0080;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int stdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleMode(IntPtr console, out uint mode);

        [DllImport("kernel32.dll", EntryPoint = "SetConsoleMode", SetLastError = true)]
        private static extern bool NativeSetConsoleMode(IntPtr console, uint mode);

        /// <summary>Clears Quick Edit on the console input; <paramref name="previousMode"/> receives the mode before.</summary>
        public static bool DisableQuickEdit(out uint previousMode)
        {
            IntPtr input = GetStdHandle(STD_INPUT_HANDLE);
            if (!GetConsoleMode(input, out previousMode))
            {
                return false;
            }

            return NativeSetConsoleMode(input, (previousMode & ~ENABLE_QUICK_EDIT_MODE) | ENABLE_EXTENDED_FLAGS);
        }

        /// <summary>Sets the console input mode; <paramref name="previousMode"/> receives the mode before.</summary>
        public static bool SetConsoleMode(uint mode, ref uint previousMode)
        {
            IntPtr input = GetStdHandle(STD_INPUT_HANDLE);
            if (!GetConsoleMode(input, out uint current))
            {
                return false;
            }

            previousMode = current;
            return NativeSetConsoleMode(input, mode);
        }
    }
}

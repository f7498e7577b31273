/*
 * Writes a string to a new temporary file and opens that file in an external text editor. It
 * returns the started process, or null if any step throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DnsPrototype
{
    public static class StringExtensions
    {
        // Importing function from Kernel32.dll using DllImport attribute
        // Constants for MoveFileEx
        public const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("kernel32", EntryPoint = "MoveFileEx")]
        public static extern int MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        public static Process? ShowExternal(this string text, bool autoDelete = true)
        {
            try
            {
                StreamWriter tempFile = File.CreateText(Path.GetTempFileName());
                string tempFileName = ((FileStream)tempFile.BaseStream).Name;
                tempFile.Write(text);
                tempFile.Flush();
                tempFile.Close();

                // MoveFileEx with a null destination and the delay flag marks the temp file for
                // deletion at the next reboot, because the editor still needs to open it now.
                if (autoDelete)
                    MoveFileEx(tempFileName, null, MOVEFILE_DELAY_UNTIL_REBOOT);

                // Prefers an editor under the 32-bit Program Files folder and falls back to
                // notepad.exe in the Windows folder.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Notepad++\\notepad++.exe");
                if (!File.Exists(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe");

                return Process.Start(new ProcessStartInfo(path, $"\"{tempFileName}\""));
            }
            catch
            {
                return null;
            }
        }
    }
}

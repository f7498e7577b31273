using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Torvabex.Client.Common;
using Xunit;

namespace Security.Tests.Tools
{
    // Both jobs read Enter from Console.In, so they share one class and never run at once.
    public class ToolsJobTests
    {
        private static void RunMain(string typeName, string input, out TextReader consumed)
        {
            TextReader oldIn = Console.In;
            consumed = new StringReader(input);
            Console.SetIn(consumed);
            try
            {
                Type program = Type.GetType(typeName, true);
                program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetIn(oldIn);
            }
        }

        [Fact]
        public void ElsavexDiag_WritesTheProcessSnapshotUnderCapture_ThenWaitsForEnter()
        {
            string capture = Path.Combine(AppContext.BaseDirectory, "Capture");
            var before = Directory.Exists(capture) ? Directory.GetFiles(capture).ToHashSet() : new HashSet<string>();

            RunMain("ElsavexDiag.Program, ElsavexDiag", "\n", out TextReader input);

            string written = Directory.GetFiles(capture, $"elsavex_diag_{DateTime.Now.Month}_{DateTime.Now.Day}_{DateTime.Now.Year}*.json").Single(f => !before.Contains(f));
            try
            {
                using JsonDocument diag = JsonDocument.Parse(File.ReadAllText(written));
                Assert.Equal("Elsavex", diag.RootElement.GetProperty("Agent").GetProperty("ExeName").GetString());
                Assert.Equal("msedge", diag.RootElement.GetProperty("Edge").GetProperty("ExeName").GetString());
                Assert.Equal(-1, input.Peek());
            }
            finally
            {
                File.Delete(written);
            }
        }

        [Fact]
        public void LogCollector_ZipsTheLogFolderAndTheDiagnostics()
        {
            StartupHelper.InitializeAppDirectories("LogCollector");
            Directory.CreateDirectory(AppDirectories.LogFolderPath);
            string logFile = Path.Combine(AppDirectories.LogFolderPath, $"tools-test-{Guid.NewGuid():N}.log");
            File.WriteAllText(logFile, "a log line");
            string zip = Path.Combine(AppContext.BaseDirectory, "Capture", $"elsavex_logs_{DateTime.Now.DayOfWeek.ToString().ToLower()}.zip");
            try
            {
                RunMain("LogCollector.Program, LogCollector", "\n", out TextReader input);

                using ZipArchive archive = ZipFile.OpenRead(zip);
                Assert.Contains(archive.Entries, e => e.FullName == Path.GetFileName(logFile));
                Assert.Contains(archive.Entries, e => e.FullName == "ElsavexDiag.json");
                Assert.Equal(-1, input.Peek());
            }
            finally
            {
                File.Delete(logFile);
                File.Delete(zip);
            }
        }
    }
}

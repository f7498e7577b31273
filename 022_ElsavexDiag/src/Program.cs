/*
 * Takes a diagnostics snapshot from ElsavexDiag.Get, writes it as indented JSON into a Capture
 * folder beside the executable, and opens Explorer with the new file selected. Any exception is
 * printed rather than thrown.
 */
using Elsavex.Client.Common.Diagnostics;
using Newtonsoft.Json;
using System;
using System.IO;

namespace ElsavexDiag
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("ElsavexDiag is initializing...");

                // Elsavex diagnostic files will be exported next to ElsavexDiag's exe
                string osPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                osPath = Path.Combine(osPath, "Capture");
                if (!Directory.Exists(osPath))
                {
                    Directory.CreateDirectory(osPath);
                }

                Console.WriteLine("Collecting Elsavex diagnostics...");
                Elsavex.Client.Common.Diagnostics.ElsavexDiag diag = Elsavex.Client.Common.Diagnostics.ElsavexDiag.Get();

                // Month, day and year are not zero-padded, so names vary in length.
                string filename = $@"elsavex_diag_{DateTime.Now.Month}_{DateTime.Now.Day}_{DateTime.Now.Year}";
                string path = Path.Combine(osPath, filename + ".json");
                int count = 1;
                // If the base name and the (1) variant both exist, the counter makes the path end
                // in (2).json, so earlier captures stay intact.
                while (File.Exists(path))
                {
                    path = Path.Combine(osPath, $"{filename}({count++}).json");
                }

                Console.WriteLine("Writing diagnostics...");
                string serializedObject = JsonConvert.SerializeObject(diag, Formatting.Indented);
                StreamWriter sw = File.CreateText(path);
                sw.Write(serializedObject);
                sw.Flush();
                sw.Close();
                Console.WriteLine($"Elsavex diagnostics output to {path}");
                // The quotes keep a path containing spaces as one argument to /select.
                string argument = "/select, \"" + path + "\"";
                System.Diagnostics.Process.Start("explorer.exe", argument);
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }

            // Reached after success or a caught exception, so the output stays readable until
            // Enter.
            Console.WriteLine();
            Console.WriteLine("Press <Enter> to exit...");
            Console.ReadLine();
        }        
    }

}

/*
 * Gathers client logs, diagnostics and Windows event log entries into one zip archive, then shows
 * that archive in Explorer. Main runs a fixed sequence: it captures diagnostics, shuts the client
 * down, zips the shared log folder into an archive named after the day of the week, and then calls
 * helpers that each reopen that same archive in update mode to add user log folders, a diagnostics
 * JSON and an event log JSON. Each helper opens and disposes the archive itself, so they must run
 * one after another. A helper that catches its own exceptions loses only its part, while any other
 * exception ends the run at the catch in Main.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.Extensions;
using Elsavex.Client.Common;
using Elsavex.Client.Common.Diagnostics;
using Elsavex.Client.Common.WindowsEventLogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Xml;

namespace LogCollector;

internal class Program
{
    static void Main(string[] args)
    {
       
        try
        {
            Console.WriteLine("LogCollector is initializing...");
            StartupHelper.InitializeAppDirectories("LogCollector");

			// The Capture folder sits beside the executable, not in the working directory that
			// RunElsavexShutdown uses.
			var directoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            directoryPath = Path.Combine(directoryPath, "Capture"); 

			// If there's no Capture dir, create one
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            Console.WriteLine("Collecting Elsavex diagnostics...");
            // Diagnostics are gathered before shutdown, while the client is still running. Moving
            // this after RunElsavexShutdown would record the state of a stopped client.
            var diags = ElsavexDiag.Get();

            Console.WriteLine("Shutting down Elsavex...");
            RunElsavexShutdown();

            Console.WriteLine("Collecting Elsavex logs...");
            
            // create the new archive friendly name
            var newArchiveZipFilePath = Path.Combine(directoryPath, $"elsavex_logs_{DateTime.Now.DayOfWeek.ToString().ToLower()}.zip");

            // if we already have an archive created with the current day of the week, delete it.
            if (File.Exists(newArchiveZipFilePath))
            {
                // CreateFromDirectory below throws if the target file exists, so the old one must
                // go first; since the name repeats weekly (every Monday writes
                // elsavex_logs_monday.zip), at most seven archives build up.
                File.Delete(newArchiveZipFilePath);
            }

            // Create a new zip archive
            ZipFile.CreateFromDirectory(AppDirectories.LogFolderPath, newArchiveZipFilePath);

            Console.WriteLine($"Collecting user application logs...");

            // Embed native messaging host
            var nmhLogPath = Path.Combine(AppDirectories.UserLogFolderPath, ElsavexAppNames.NativeMessageHost.Name);
            // Entries land under a folder named after the app, and a missing log folder adds
            // nothing; AppendDirectory has no try, so a failure here skips every later step.
            AppendDirectory(newArchiveZipFilePath, ElsavexAppNames.NativeMessageHost.Name, nmhLogPath);

            // Embed UserAgent
            var uaLogPath = Path.Combine(AppDirectories.UserLogFolderPath, ElsavexAppNames.UserAgent.Name);
            AppendDirectory(newArchiveZipFilePath, ElsavexAppNames.UserAgent.Name, uaLogPath );

            // Append diagnostics
            AppendDiagnostics(newArchiveZipFilePath, diags);

            // Append windows event logs
            AppendWindowslogs(newArchiveZipFilePath);


			Console.WriteLine("Elsavex logs archived to '" + newArchiveZipFilePath + "'");

            // Show the archive in windows explorer
            var argument = "/select, \"" + newArchiveZipFilePath + "\"";
            // The "/select," argument makes Explorer open the Capture folder with the archive
            // highlighted, and the quotes keep paths containing spaces intact.
            System.Diagnostics.Process.Start("explorer.exe", argument);

        }
        catch (Exception e) 
        {
            // Prints the whole exception with its stack trace, then falls through to the Enter
            // prompt so the console window stays open on success or failure.
            Console.WriteLine(e.ToString());
        }

        Console.WriteLine();
        Console.WriteLine("Press <Enter> to exit...");
        Console.ReadLine();
    }

    /// <summary>
    /// Starts Elsavex.Shutdown.exe from the current working directory rather than from the
    /// directory of this assembly, so it is only found when the tool is launched from its own
    /// folder. Failures here are logged and swallowed, so collection always continues.
    /// </summary>
    static void RunElsavexShutdown()
    {
		try
        {
            Console.WriteLine("Shutting down Elsavex to collect logs...");
            // Process.Start throws if the file is not there, and the catch below turns that into a
            // message.
            var mvkShutdown = System.Diagnostics.Process.Start(Path.Combine(Environment.CurrentDirectory,"Elsavex.Shutdown.exe"));

            if (mvkShutdown == null)
            {
                Console.WriteLine($"ERROR: Elsavex.Shutdown failed to start! Some logs may be incomplete.");
                return;
            }

            // wait for it to exit!
            if (!mvkShutdown.HasExited)
            {
                // Waits at most 30000 ms, or 30 seconds; after the timeout the process is left
                // running and collection carries on.
                mvkShutdown.WaitForExit(30000);
            }

            if (!mvkShutdown.HasExited)
            {
                Console.WriteLine($"WARNING: Elsavex.Shutdown did not finish. Some logs may be incomplete.");
            }
        }
        catch( Exception e)
        {
            Console.WriteLine($" RunElsavexShutdown() - EXCEPTION: {e.Message}");
        }
	}

    /// <summary>
    /// Writes ElsavexDiag.json as a loose file in localDir rather than into the archive, taking a
    /// fresh ElsavexDiag.Get() snapshot at call time; File.CreateText replaces any existing file,
    /// and failures are printed and swallowed.
    /// </summary>
    static void OutputDiagnostics(string localDir)
    {
        try
        {
			Console.WriteLine("Collecting Elsavex diagnostics...");

			var serializedDiag = JsonConvert.SerializeObject(ElsavexDiag.Get(), Newtonsoft.Json.Formatting.Indented);

            var diagFileName = Path.Combine(localDir, "ElsavexDiag.json");

            var sw = File.CreateText(diagFileName);
            sw.Write(serializedDiag);
            sw.Flush();
            sw.Close();

            Console.WriteLine($"Elsavex diagnostics output to {diagFileName}");
        }
        catch(Exception e)
        {
            // Swallow the exception
            Console.WriteLine($"Diagnostics failed. EXCEPTION: {e.Message}");
        }
    }

    /// <summary>
    /// Copies every *.log file under sourceDirectory, subfolders included, into the archive under
    /// newArchiveFolder; only the file name is kept, so a.log in two subfolders gives two entries
    /// with the same name.
    /// </summary>
    static void AppendDirectory(string zipFile, string newArchiveFolder, string sourceDirectory)
    {
        Console.WriteLine($"Adding {sourceDirectory} to the archive: {zipFile}");

        using (var zipToOpen = ZipFile.Open(zipFile, ZipArchiveMode.Update))
        {
            if (Directory.Exists(sourceDirectory))
            {
                foreach( var file in Directory.EnumerateFiles(sourceDirectory, "*.log", SearchOption.AllDirectories) )
                {
                    var fi = new FileInfo(file);
                    zipToOpen.CreateEntryFromFile(fi.FullName, Path.Combine(newArchiveFolder, fi.Name));                    
                }
            }
        }
    }

    static void AppendWindowslogs(string zipFile)
    {
		// The XPath filter keeps only events whose provider name is exactly one of the two
		// sources, and the query runs against the Application log.
		String query = "*[System/Provider/@Name=\"Elsavex.DNS.WorkerService\" or System/Provider/@Name=\"Elsavex.Watchdog\"]";

		EventLogQuery eventsQuery = new EventLogQuery("Application", PathType.LogName, query);

		try
        {
			Console.WriteLine("Capturing Windows event logs...");

			var windowsEvents = new ElsavexWindowsEvents();

			using (var reader = new EventLogReader(eventsQuery))
			{
				// ReadEvent returns null once the query has no more results, which ends the loop.
				var eventdetail = reader.ReadEvent();
				while (eventdetail != null)
				{
					XmlDocument doc = new XmlDocument();
					// The event XML is converted to JSON with Json.NET's SerializeXmlNode, so
					// EventData holds the full raw event next to the formatted description.
					doc.LoadXml(eventdetail.ToXml());

					var logEvent = new LogEvent()
					{
						Description = eventdetail.FormatDescription(),
						EventTime = eventdetail.TimeCreated,
						Level = eventdetail.LevelDisplayName,
						LogProvider = eventdetail.ProviderName,
						EventData = JObject.Parse(JsonConvert.SerializeXmlNode(doc))
					};

					// Routing uses a case-insensitive substring test on the provider name, so
					// Elsavex.DNS.WorkerService goes to Dns and Elsavex.Watchdog to Watchdog; a
					// null provider matches neither, and a name containing both words would land
					// in both lists.
					if( logEvent.LogProvider?.ToLower().Contains("dns") ?? false)
                    {
                        windowsEvents.Dns.Add(logEvent);
                    }

					if (logEvent.LogProvider?.ToLower().Contains("watchdog") ?? false)
					{
						windowsEvents.Watchdog.Add(logEvent);
					}

					eventdetail = reader.ReadEvent();
				}
			}

			// Nothing reaches the archive until every event has been read, so an exception while
			// reading loses all of them.
			Console.WriteLine($"Adding Windows events logs to the archive: {zipFile}");

			using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Update))
			{
				// CreateEntry adds a new entry even when one named WindowsEventLogs.json already
				// exists, so the new stream starts empty.
				var entry = archive.CreateEntry("WindowsEventLogs.json", CompressionLevel.Fastest);

				using (Stream stream = entry.Open())
				{
					//Clear the existing file, if it exists
					stream.SetLength(0);

					// Disposing the writer, the stream and then the archive in that order flushes
					// the text and writes the zip's central directory before the next helper opens
					// the file.
					using (StreamWriter sw = new StreamWriter(stream))
					{
						sw.Write(windowsEvents.ToJson());
					}
				}
			}

			Console.WriteLine($"Windows event logs appended to {zipFile}");
		}
        catch (Exception e)
        {
            Console.WriteLine($"Error while reading or appending Windows event logs. EXCEPTION: {e.Message}");
        }
    }

    /// <summary>
    /// Serializes the snapshot that Main took before shutdown, so the JSON reflects the running
    /// client; on failure the error is printed and the archive keeps what it already had.
    /// </summary>
    static void AppendDiagnostics(string zipFile, ElsavexDiag diag)
    {
        try
        {
            Console.WriteLine($"Adding Elsavex diagnostics to the archive: {zipFile}");

            var json = JsonConvert.SerializeObject(diag, Newtonsoft.Json.Formatting.Indented);

            using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Update))
            {
                // The same rule applies here. Each call appends another ElsavexDiag.json entry.
                var entry = archive.CreateEntry("ElsavexDiag.json", CompressionLevel.Fastest);

                using (Stream stream = entry.Open())
                {
                    //Clear the existing file, if it exists
                    stream.SetLength(0);

                    using (StreamWriter sw = new StreamWriter(stream))
                    {
                        sw.Write(json);
                    }
                }
            }
            Console.WriteLine($"Elsavex diagnostics appended to {zipFile}");
        }
        catch(Exception e)
        {
            Console.WriteLine($"Error appending Elsavex diagnostics. EXCEPTION: {e.Message}");
        }
    }
}

/*
 * Inventories software on the machine in two ways: by walking drives and folders for .exe files,
 * and by reading the registry's Uninstall keys. The system drive is walked recursively on the
 * calling thread, while other drives are split across one thread per processor. Both walks can
 * skip well-known system and data folders, and the system drive walk can also skip glob patterns
 * given by the caller. Cancellation and access errors are mostly caught, so callers usually get
 * whatever was found so far.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Torvabex.Client.Scans.Model.Software;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;


namespace Torvabex.Client.Scans.Helpers
{
	public class SoftwareScanUtility
	{
		/// <summary>
		/// P/Invoke to the Windows Installer product query; len carries the buffer size in
		/// characters on the way in and the value length on the way out.
		/// </summary>
		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		static extern int MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref int len);

		/// <summary>
		/// Each entry is either a plain directory, which is walked recursively, or one whose root
		/// contains ? or *, which is tried on every suitable drive. Missing directories are
		/// skipped. Cancellation between entries ends the walk and returns what was gathered.
		/// </summary>
		public static List<InstalledExe> GetInstalledExecutablesFromDirectories(List<string> directories, bool excludeBlacklistedDirectories, CancellationToken? cancelToken)
		{
			List<InstalledExe> installed = new List<InstalledExe>();

			try
			{
				directories.ForEach(dir =>
				{
					if (cancelToken?.IsCancellationRequested == true)
					{
						throw new OperationCanceledException();
					}

					string driveLetter = System.IO.Path.GetPathRoot(dir);
					if (driveLetter.Contains("?") || driveLetter.Contains("*"))
					{
						// Search any installed drive beginning with this drive letter
						var execs = GetInstalledExecutablesFromAnyDrive(dir, excludeBlacklistedDirectories, cancelToken);
						installed.AddRange(execs);
					}
					else if (Directory.Exists(dir))
					{
						var execs = GetAllDirectoryFiles(dir, "*exe", null, excludeBlacklistedDirectories, cancelToken);
						installed.AddRange(execs);
					}
				});
			}
			catch(OperationCanceledException)
			{
				
			}

			return installed;
		}

		public static List<InstalledExe> GetInstalledExecutablesFromAnyDrive(string searchPattern, bool excludeBlacklistedDirectories, CancellationToken? cancelToken)
		{
			List<InstalledExe> installed = new List<InstalledExe>();

			// The text after the root is appended to each drive name, so a trailing "Tools" on
			// drive "D:\" yields "D:\Tools".
			string subdir = searchPattern.Substring(Path.GetPathRoot(searchPattern).Length);
			DriveInfo[] allDrives = DriveInfo.GetDrives();

			foreach (DriveInfo d in allDrives)
			{
				// An error on one drive, including denied access, skips that drive and the loop
				// moves on.
				try
				{
					if (d.IsReady == true)
					{
						// Unknown, RAM, optical and network drives are left out; other types, such
						// as fixed and removable drives, are searched.
						switch (d.DriveType)
						{
							case (DriveType.Unknown):
							case (DriveType.Ram):
							case (DriveType.CDRom):
							case (DriveType.Network):
								break;
							default:
								{
									string full = d.Name + subdir;
									if (Directory.Exists(full) == true)
									{
										var execs = GetAllDirectoryFiles(full, "*.exe", new(), excludeBlacklistedDirectories, cancelToken);
										installed.AddRange(execs);
									}
									break;
								}
						}
					}
				}
				catch (OperationCanceledException ex)
				{
					return installed;
				}
				catch (UnauthorizedAccessException)
				{

				}
				catch(Exception ex)
				{

				}
			}
			return installed;
		}

		/// <summary>
		/// Results from other drives are appended after the system drive's results, and
		/// pathsToIgnore applies only to the system drive.
		/// </summary>
		public static List<InstalledExe> GetInstalledExecutables(bool scanNonSystemDrives, List<string> pathsToIgnore, bool excludeBlacklistedDirectories, CancellationToken? cancelToken)
		{
			var exes = ScanSystemDrive(pathsToIgnore, excludeBlacklistedDirectories, cancelToken);
			if (scanNonSystemDrives)
			{
				var nonSystemDrives = ScanNonSystemDrives(excludeBlacklistedDirectories, cancelToken);
				exes.AddRange(nonSystemDrives);
			}
			return exes;
		}

		public static List<InstalledExe> ScanSystemDrive(List<string> pathsToIgnore, bool excludeBlacklistedDirectories, CancellationToken? cancelToken)
		{
			// Only the top-level folders of the system drive's root are walked; files lying
			// directly in the root are not collected.
			string systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
			// Listing the root sits outside the try, so a failure here reaches the caller.
			string[] subDirs = Directory.GetDirectories(systemRoot);
			List<InstalledExe> exeFilePathNames = new List<InstalledExe>();

			bool pathsToIgnoreProvided = pathsToIgnore?.Count > 0;

			try
			{
				foreach (string dir in subDirs)
				{
					if (cancelToken?.IsCancellationRequested == true)
					{
						break;
					}

					List<InstalledExe> exes;
					// A folder is walked unless exclusion is on and IsExcludedDirectory flags it,
					// or unless it matches one of pathsToIgnore.
					if ((!excludeBlacklistedDirectories || !IsExcludedDirectory(dir)) && 
						(!pathsToIgnoreProvided || !MatchFilePathName(dir, pathsToIgnore)))
					{
						exes = GetAllDirectoryFiles(dir, "*.exe", pathsToIgnore, excludeBlacklistedDirectories, cancelToken);
						exeFilePathNames.AddRange(exes);
					}
				}
			}catch(OperationCanceledException ex)
			{

			}
			return exeFilePathNames;
		}

		public static List<InstalledExe> ScanNonSystemDrives(bool excludeBlacklistedDirectories, CancellationToken? cancelToken)
		{
			List<InstalledExe> exes = new List<InstalledExe>();
			// Get drive letters
			string root = Path.GetPathRoot(Environment.SystemDirectory);
			DriveInfo[] allDrives = DriveInfo.GetDrives();
			var allDirs = new List<string>();

			foreach (DriveInfo d in allDrives)
			{
				try
				{
					if (cancelToken?.IsCancellationRequested == true)
					{
						break;
					}

					// Drive names are compared with the system root, so the system drive is
					// skipped here.
					if (d.Name != root && d.IsReady == true)
					{
						switch (d.DriveType)
						{
							case (DriveType.Unknown):
							case (DriveType.Ram):
							case (DriveType.CDRom):
							case (DriveType.Network):
								break;
							default:
								{
									var subDirs = Directory.GetDirectories(d.Name);
									ScanDirectories(subDirs, allDirs, excludeBlacklistedDirectories, cancelToken);
									break;
								}
						}
					}
				}
				catch (OperationCanceledException)
				{
					break;
				}
				catch (UnauthorizedAccessException)
				{

				}
				catch (Exception ex)
				{
				}
			}

			// The worker threads gather paths as strings, and these are wrapped as InstalledExe
			// only after all threads have joined.
			allDirs.ForEach(path =>
			{
				exes.Add(new InstalledExe(path));
			});

			return exes;
		}

		// Scans subdirectories on multiple threads...
		private static void ScanDirectories(string[] subDirs, List<string> exeFilePathNames, bool excludeBlacklistedDirectories, CancellationToken? cancelToken)
		{
			// A fixed work queue of the drive's top-level folders is shared by one thread per
			// processor. Each thread takes whole folders under localLock until the queue is empty
			// and gathers results into its own list.
			var localLock = new object();
			var threadCount = Environment.ProcessorCount;

			var queue = new Queue<string>();
			var threads = new List<Thread>();

			// Add to the queue shared by the threads
			subDirs.ToList().ForEach(dir =>
			{
				queue.Enqueue(dir);
			});

			// Start multiple threads that process the queued directories
			for (var i = 0; i < threadCount; i++)
			{
				threads.Add(new Thread(() =>
				{
					List<string> list = new List<string>();

					// Keep process items until the queue is empty
					try
					{
						while (true)
						{
							if (cancelToken?.IsCancellationRequested == true)
							{
								break;
							}

							string item;
							lock (localLock)
							{
								if (queue.Count == 0)
								{
									break;
								}
								item = queue.Dequeue();
							}
							// Exclusion is checked only for these top-level folders; deeper
							// folders found by the recursive enumeration are not filtered.
							if (excludeBlacklistedDirectories)
							{
								if (IsExcludedDirectory(item))
								{
									continue;
								}
							}

							// Actual Processing
							try
							{
								if (cancelToken?.IsCancellationRequested == true)
								{
									break;
								}

								// Files directly in the folder are taken first, then each child
								// folder is enumerated recursively. Inaccessible folders are
								// skipped there, and AttributesToSkip of 0 includes hidden and
								// system files, which are skipped by default.
								var files = Directory.EnumerateFiles(item, "*.exe", SearchOption.TopDirectoryOnly).ToList();
								if (files.Count > 0)
								{
									list.AddRange(files);
								}

								foreach (string sub in Directory.EnumerateDirectories(item))
								{
									if (cancelToken?.IsCancellationRequested == true)
									{
										break;
									}

									// Folders that cannot be read are skipped and the recursive
									// search carries on with the rest.
									files = Directory.EnumerateFiles(sub, "*.exe", new EnumerationOptions
									{
										RecurseSubdirectories = true,
										IgnoreInaccessible = true,
										MatchType = MatchType.Win32,
										AttributesToSkip = 0
									}).ToList();
									if (files.Count > 0)
									{
										list.AddRange(files);
									}
								}
							}
							catch (UnauthorizedAccessException)
							{

							}
						}
					}
					catch
					{
					}

					// Add the files found in this thread
					lock (localLock)
					{
						// Merging happens after the try, so a thread that stopped on an error or
						// on cancellation still hands over what it found.
						if (list.Count > 0)
						{
							exeFilePathNames.AddRange(list);
						}
					}
				}));
			}

			// Start all threads
			threads.ForEach(thread => thread.Start());

			// Wait for all threads to finish
			threads.ForEach(thread => thread.Join());
		}

		/// <summary>
		/// Walks depth-first: first the top-level files matching searchPattern, then each subfolder
		/// that passes the exclusion and ignore checks. Each level has its own try, so an access
		/// error or cancellation in one folder returns that folder's partial list. The parent
		/// carries on and stops at its next token check.
		/// </summary>
		public static List<InstalledExe> GetAllDirectoryFiles(string directory, string searchPattern, List<string> pathsToIgnore, bool excludeBlacklistedDirectories, CancellationToken? cancelToken)
		{
			var exes = new List<InstalledExe>();

			bool pathToIgnoreProvided = pathsToIgnore?.Count > 0;

			try
			{
				var files = Directory.GetFiles(directory, searchPattern, SearchOption.TopDirectoryOnly);

				foreach (var file in files)
				{
					if (cancelToken?.IsCancellationRequested == true)
					{
						throw new OperationCanceledException();
					}

					exes.Add(new InstalledExe(file));
				}

				var directories = Directory.GetDirectories(directory);
				foreach (var dir in directories)
				{
					if (cancelToken?.IsCancellationRequested == true)
					{
						throw new OperationCanceledException();
					}

					if ((!excludeBlacklistedDirectories || !IsExcludedDirectory(dir)) && 
						(!pathToIgnoreProvided || !MatchFilePathName(dir, pathsToIgnore)))
					{
					 	List<InstalledExe> exe = GetAllDirectoryFiles(dir, searchPattern, pathsToIgnore, excludeBlacklistedDirectories, cancelToken);
						exes.AddRange(exe);
					}
				}
			}
			catch (OperationCanceledException ex)
			{
			
			}
			catch (Exception ex)
			{

			}
			return exes;
		}

		public static bool IsExcludedDirectory(string folderPathName)
		{
			// Matching is by lowercase substring, so any path that contains the Windows folder
			// path as text is treated as being inside it.
			folderPathName = folderPathName.ToLower();
			var dirInfo = new DirectoryInfo(folderPathName);

			string folderName = dirInfo.Name.ToLower();
			// These folder names are excluded wherever they appear; only the last path segment is
			// checked.
			if (folderName == "$recycle.bin" ||
				folderName == "config.msi" ||
				folderName == "recovery" ||
				folderName == "system volume information" ||
				folderName == "windows.old" ||
				folderName == "documents and settings")
			{
				return true;
			}

			// With Windows at c:\windows, "c:\windows" itself is kept, "c:\windows\fonts" is
			// excluded, and "c:\windows\systemapps\x" passes on to the checks below.
			if (folderPathName == Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower())
			{
				// We want to check the top level windows directory but not the system apps directories...
				return false;
			}
			else if (folderPathName.Contains(Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower()) == true &&
				folderPathName.Contains("SystemApps".ToLower()) == false)
			{
				return true;
			}

			// The remaining tests exclude anything under the system folder, documents, roaming,
			// local or common application data, or the 32-bit system folder.
			return folderPathName.Contains(Environment.SystemDirectory.ToLower()) ||
				   DirectoryIsSpecialFolder(folderPathName, Environment.SpecialFolder.MyDocuments) ||
				   DirectoryIsSpecialFolder(folderPathName, Environment.SpecialFolder.ApplicationData) ||
				   DirectoryIsSpecialFolder(folderPathName, Environment.SpecialFolder.CommonApplicationData) ||
				   DirectoryIsSpecialFolder(folderPathName, Environment.SpecialFolder.LocalApplicationData) ||
				   DirectoryIsSpecialFolder(folderPathName, Environment.SpecialFolder.System) ||
				   DirectoryIsSpecialFolder(folderPathName, Environment.SpecialFolder.SystemX86);
		}

		public static bool DirectoryIsSpecialFolder(string folderPathName, Environment.SpecialFolder specialFolder)
		{
			// An empty path, which is returned for folders that don't exist on this machine, never
			// matches.
			string folderLocation = Environment.GetFolderPath(specialFolder);
			if (!string.IsNullOrEmpty(folderLocation))
			{
				folderLocation = folderLocation.ToLower();
				folderPathName = folderPathName.ToLower();
				if (folderPathName.Contains(folderLocation.ToLower()))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads the machine-wide Uninstall keys, with the 32-bit view first on 64-bit Windows,
		/// then each user hive's keys. AddSoftwarePackages keeps the first entry per product code
		/// or description, so this order decides which duplicate survives.
		/// </summary>
		public static List<InstallPackage> GetInstalledSoftwarePackages()
		{
			var packages = new List<InstallPackage>();

			if (Environment.Is64BitOperatingSystem)
			{
				RegistryKey IA32Location = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
				if (IA32Location != null)
				{
					AddSoftwarePackages(packages, IA32Location);
				}
			}

			RegistryKey machineLocation = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
			if (machineLocation != null)
			{
				AddSoftwarePackages(packages, machineLocation);
			}

			RegistryKey root = Registry.Users;
			var subKeys = root.GetSubKeyNames();

			foreach (var key in subKeys)
			{
				var users = root.OpenSubKey(key);
				RegistryKey userLocation = users.OpenSubKey(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
				if (userLocation != null)
				{
					AddSoftwarePackages(packages, userLocation);
				}

				userLocation = users.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
				if (userLocation != null)
				{
					AddSoftwarePackages(packages, userLocation);
				}
			}
			// Sorting uses InstallPackage's own comparison.
			packages.Sort();
			return packages;
		}

		/// <summary>
		/// An entry is dropped if it is marked as a system component, if it lacks a product code or
		/// description, or if an existing package shares its product code or description, compared
		/// case-insensitively. A failure on one key skips only that key.
		/// </summary>
		public static void AddSoftwarePackages(List<InstallPackage> packages, RegistryKey location)
		{
			try
			{
				var subKeys = location.GetSubKeyNames();

				foreach (var keyName in subKeys)
				{
					try
					{
						RegistryKey key = location.OpenSubKey(keyName);

						var software = new InstallPackage(key, keyName);
						if (software == null)
						{
							// An error occurred... possibly permissions
							continue;
						}

						// Skip system components
						if (software.IsSystemComponent)
						{
							continue;
						}

						// Skip if no unique identifier
						if (string.IsNullOrEmpty(software.ProductCode))
						{
							continue;
						}

						// Skip if no description
						if (string.IsNullOrEmpty(software.Description))
						{
							continue;
						}

						if (packages.Exists(item => string.Compare(software.ProductCode, item.ProductCode, true) == 0))
						{
							continue;
						}

						// Check if we already have the software - sometimes software is registered multiple times with the same description but different product codes...
						if (packages.Exists(item => string.Compare(software.Description, item.Description, true) == 0))
						{
							continue;
						}
						packages.Add(software);
					}
					catch
					{
					}
				}
			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// An exact, case-sensitive string match is tried first, then each entry is tried as a
		/// case-insensitive glob.
		/// </summary>
		private static bool MatchFilePathName(string pathToMatch, List<string> pathList)
		{
			if (pathList == null)
			{
				return false;
			}

			foreach (var pathName in pathList)
			{
				// See if we have an exact match...
				if (pathToMatch == pathName)
				{
					return true;
				}
				// Check if the pathToMatch matches the pattern....
				if (Minimatch(pathName, pathToMatch, true) == true)
				{
					return true;
				}
			}
			return false;
		}

		// See if the provided filePath matches the specific pattern...
		public static bool Minimatch(string filePattern, string filePath, bool noCase = true)
		{
			// A new matcher is built for each call, with Windows path separators allowed.
			Minimatcher minimatcher = new Minimatcher(filePattern, new Options
			{
				AllowWindowsPaths = true,
				NoCase = noCase
			});
			return minimatcher.IsMatch(filePath);
		}
	}
}

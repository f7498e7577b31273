/*
 * Helpers for ending running programs before cleanup: a browser-name check and a routine that
 * kills processes whose executable path matches each app's expected install path pattern.
 */
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Torvabex.Client.Scans.FileCleanUp
{
    public class FileCleanUpHelper
	{
		public static bool IsBrowser(string fileName)
		{
			// Lowercasing makes the comparison case-insensitive; a null name throws here.
			fileName = fileName.ToLower();
			if(fileName == "firefox.exe" ||
				fileName == "iexplore.exe" ||
				fileName == "microsoftedge.exe" ||
				fileName == "msedge.exe" ||
				fileName == "chrome.exe")
			{
				return true;
			}
			return false;
		}

		// Close the apps that are currently running - will most likely cause issues...
		internal static int CloseOpenApps(List<OpenAppInfo> appsToClose)
		{
			if (appsToClose == null)
			{
				throw new ArgumentNullException("'appsToClose' argument is required.");
			}

			if (appsToClose.Count == 0)
			{
				return 0;
			}

			int numClosed = 0;
			foreach (var app in appsToClose)
			{
				if (string.IsNullOrEmpty(app.FileName) == false)
				{
					// Processes are looked up by name without the extension, so "chrome.exe" finds
					// "chrome". The glob on ExpectedInstallPath then picks the right copy among
					// programs with the same name.
					Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(app.FileName));
					// An exception on any process, such as one whose main module can't be read,
					// ends the loop for this app. Later apps are still tried.
					try
					{
						foreach (var p in processes)
						{
							var minimatcher = new Minimatcher(app.ExpectedInstallPath, new Options { AllowWindowsPaths = true, NoCase = true });
							if (minimatcher.IsMatch(p.MainModule.FileName))
							{
								// This is the specific process...
								p.Kill();
								numClosed++;
							}
						}
					}
					catch (Exception ex)
					{

					}
				}
			}
			return numClosed;
		}
	}
}

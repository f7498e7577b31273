using Torvabex.Client.Common.SingleInstance;
using Torvabex.Client.Common.Windows;
using Torvabex.DNS.Service;
using Torvabex.DNS.Service.SDK;
using Torvabex.DNS.Service.SDK.Model;
using System;
using System.Threading.Tasks;

namespace Torvabex.DNS.ServiceConsole
{
	class Program
	{
		private static void Main(string[] args)
		{
			try
			{
				// Disable quick edit mode in case a user clicks to try to select text - you can still focus the console window and press enter or space to continue.
				bool odq = NativeConsole.DisableQuickEdit(out uint pMode);

				// Create a single instance manager - protects the application from running simultaneous instances.
				using (var manager = new SingleInstanceManager())
				{
					// Run blocks until the user presses Enter, so the single instance lock is held
					// for the whole service lifetime and released on dispose.
					Run();
				}

				// Re-enable quick edit mode
				if (odq)
				{
					// Restores the mode captured before quick edit was disabled, and only when
					// disabling succeeded.
					NativeConsole.SetConsoleMode(pMode, ref pMode);
				}
			}
			catch (InstanceAlreadyRunningException)
			{
				Console.WriteLine("An instance of the DNS Service Console is already running!");
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}

			// Reached on every path, so the window stays open long enough to read any error.
			Console.WriteLine("Press <ENTER> to exit...");
			Console.ReadLine();
		}

		private static void Run()
		{
			TorvabexDnsService dns = new TorvabexDnsService(new LogInstance());

			// Set up an event handler for the ShutdownRequest event - the program exits when this is raised.

			dns.ShutdownRequest += Dns_ShutdownRequest;

			try
			{
				// Start runs on a pool thread so this thread can wait for Enter; a startup failure
				// is reported by the continuation below.
				var startTask = Task.Run(() =>
				{
					return dns.Start();
				});
				_ = startTask.ContinueWith(t =>
				{
					Console.WriteLine("The DNS service failed to start:");
					Console.WriteLine(t.Exception?.ToString());
				}, TaskContinuationOptions.OnlyOnFaulted);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}

			Console.WriteLine("Press <ENTER> to stop...");
			Console.ReadLine();

			try
			{
				dns.Stop(false);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
		}

		private static void Dns_ShutdownRequest(object? sender, EventArgs e)
		{
			Console.WriteLine("DnsServiceConsole is exiting by request...");
			// Ends the process directly, even while Main is still blocked waiting for Enter.
			Environment.Exit(0);
		}
	}
}

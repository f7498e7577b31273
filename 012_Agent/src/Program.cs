/*
 * Entry point that installs global exception handlers, creates the WPF app with explicit shutdown
 * and runs it inside a single-instance guard. A second launch lands in the
 * InstanceAlreadyRunningException catch and forwards its command line to the running instance,
 * where ProcessSingletonArgs handles it. An InitializationException caught in Main or by either
 * handler shuts the application down. Other exceptions are logged.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Agent.State.Registry;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.SingleInstance;

namespace Agent
{
	internal class Program
	{
		[STAThread]
		static void Main()
		{
			try
			{
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

				ElsavexAgentRegState.AgentInstallPathName = Process.GetCurrentProcess().MainModule.FileName;

					// Creating App first runs its static constructor, which can end the process
					// for a non-system user before Initialize is reached.
					var app = new App();
					app.DispatcherUnhandledException += Current_DispatcherUnhandledException;
					// With explicit shutdown, closing windows does not end the app; only Shutdown
					// or Environment.Exit does.
					app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

					using (new SingleInstanceManager(app.ProcessSingletonArgs))
					{
						app.Initialize();
						app.Run();
					}
			}
			catch (InstanceAlreadyRunningException)
			{
				SingleInstanceManager.SendToInstance(Environment.GetCommandLineArgs());
			}
			catch (InitializationException ex)
			{
				HandleInitializationFailure(ex);
			}
			catch (Exception ex)
			{
				App.GlobalLogMessage(null, LogMessageType.Critical, $"Unhandled exception caught in Main!", ex);
			}
		}

		private static void HandleInitializationFailure(InitializationException initializationException)
		{
			Application.Current.Shutdown();
		}

		private static void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			if (e.Exception is InitializationException)
			{
				e.Handled = true;
				HandleInitializationFailure((InitializationException)e.Exception);
			}
			// Any other dispatcher exception is marked handled and logged as a warning, so the
			// message loop keeps running.
			if (e.Handled == false)
			{
				e.Handled = true;

				App.GlobalLogMessage(null, LogMessageType.Warning, $"{nameof(Program)}::{nameof(Current_DispatcherUnhandledException)} called!", e.Exception);
			}
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject is InitializationException)
			{
				HandleInitializationFailure((InitializationException)e.ExceptionObject);
				return;
			}
			App.GlobalLogMessage(null, LogMessageType.Warning, $"{nameof(Program)}::{nameof(CurrentDomain_UnhandledException)} called!", e.ExceptionObject as Exception);
		}
	}
}

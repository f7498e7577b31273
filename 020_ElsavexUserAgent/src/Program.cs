/*
 * Entry point that builds the App, checks start-up with Initialize and then runs the WPF
 * dispatcher loop. Initialization failures become a message box, and other errors are logged.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Elsavex.UserAgent;

internal class Program
{
	private const string APP_NAME = "Elsavex.UserAgent";
	[STAThread]
	private static void Main(string[] args)
	{
		try
		{
			App app = new App();
			app.DispatcherUnhandledException += Current_DispatcherUnhandledException;
			// The process ends only when Shutdown is called, not when the last window, such as the
			// console, closes.
			app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			app.Initialize();
			_ = app.Run();
		}
		catch (UserAgentInitializationFailure initializationException)
		{
			HandleInitializationFailure(initializationException);
		}
		catch (Exception ex)
		{
			App.GlobalLogMessage(null, Torvabex.Client.Common.Logging.LogMessageType.Critical, "Unhandled exception caught in Main!", ex);
		}
	}
	private static void HandleInitializationFailure(UserAgentInitializationFailure initializationException)
	{
		_ = MessageBox.Show("Cannot initialize", APP_NAME, MessageBoxButton.OK, MessageBoxImage.Hand);
	}
	private static void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
	{
		// An initialization failure raised on the dispatcher gets the same message box as in Main.
		// Anything else is logged as Alert and marked handled, so the app keeps running.
		if (e.Exception is UserAgentInitializationFailure initializationException)
		{
			e.Handled = true;
			HandleInitializationFailure(initializationException);
		}
		if (!e.Handled)
		{
			e.Handled = true;
			App.GlobalLogMessage(null, Torvabex.Client.Common.Logging.LogMessageType.Alert, "Program::Current_DispatcherUnhandledException called!", e.Exception);
		}
	}
}

/*
 * Hosts the WPF user agent process. The static constructor runs first and sets up product info,
 * app directories, an encrypted file logger, the parsed command-line arguments, Sentry and a
 * console window. Initialize then checks the agent id and port and creates the UX controller.
 * OnStartup either runs the uninstall cleanup or hands start-up to that controller. All logging
 * funnels into GlobalLogMessage, which writes the log file, reports exceptions to Sentry and
 * echoes to the console through static volatile fields shared by UI and thread-pool threads.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.DHQ.IOUtility;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Helpers;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Windowing.WPF;
using Elsavex.UserAgent.Controllers;
using Sentry.Protocol;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
namespace Elsavex.UserAgent;

public class App : Application, IMessageLog
{
	/// <summary>
	/// Null until InitConsole creates the window, and reset to null by the window's Closed handler;
	/// volatile because thread-pool logging tasks read it.
	/// </summary>
	private static volatile ConsoleWindowHost _console;
	private static volatile FileLogger _fileLogger;
	/// <summary>
	/// Stays null on an uninstall run, because Initialize returns early; OnStartup and OnExit both
	/// allow for that.
	/// </summary>
	private UaUxController _ux;
	/// <summary>
	/// Runs before the first use of App, which in Program.Main is the constructor call, so logging
	/// and arguments are ready before Initialize.
	/// </summary>
	static App()
	{
		Autogenous.InitAutogenousObjects();
		Agent.ElsavexAgent.InitLibrary();
		StaticInit();
	}
	public App()
	{
	}
	public UaUxController UxController => _ux;
	public static Guid AgentInstanceId { get; private set; }
	public static int AgentPort { get; private set; }
	public void Initialize()
	{
		// An uninstall run needs no agent id or port, so it skips validation and leaves the
		// cleanup to OnStartup.
		if (CommandLineArgs.ContainsKey("uninstall"))
		{
			return;
		}
		InitAgentInfo();
		_ux = new UaUxController(this, CommandLineArgs, this);
	}
	private void InitAgentInfo()
	{
		Guid result = default(Guid);
		if (Guid.TryParse(CommandLineArgs["agentId"], out result))
		{
			AgentInstanceId = result;
		}
		if (int.TryParse(CommandLineArgs["port"], out var parsedPort))
		{
			AgentPort = parsedPort;
		}
		// A missing or unparseable agentId leaves Guid.Empty, and a port that fails to parse
		// leaves 0. Either case throws UserAgentInitializationFailure, which Program.Main turns
		// into a message box.
		if (AgentInstanceId == Guid.Empty)
		{
			LogMessage(LogMessageType.Critical, "InitAgentInfo - No Agent Id was found. Aborting.");
			throw new UserAgentInitializationFailure("No Agent Id was found");
		}
		if (AgentPort == 0)
		{
			LogMessage(LogMessageType.Critical, "InitAgentInfo - No Agent port was found. Aborting.");
			throw new UserAgentInitializationFailure("No Agent port was found");
		}
	}
	/// <summary>
	/// Called from Application.Run after Program.Main has run Initialize; _ux is null only on the
	/// uninstall path, which returns before it.
	/// </summary>
	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		LogMessage(LogMessageType.Info, "User Agent is processing OnStartup()...");
		if (CommandLineArgs.ContainsKey("uninstall"))
		{
			OnUninstall();
			return;
		}
		if (_ux != null)
		{
			await _ux.ProcessAppStart();
		}
		LogMessage(LogMessageType.Verbose, "Elsavex.UserAgent has started");
	}
	private void OnUninstall()
	{
		try
		{
			LogMessage(this, LogMessageType.Info, "Application is uninstalling...");
			string text = CommandLineArgs["url"];
			if (!string.IsNullOrEmpty(text))
			{
				try
				{
					// Any result other than Success falls back to the failsafe browser. Exceptions
					// from either are swallowed so the folder cleanup below still runs.
					if (new FileOpenner().OpenBrowserUsingFallbackRules(text).Code != OpenBrowserResultCode.Success)
					{
						LogMessage(LogMessageType.Warn, "Warning, couldn't launch browser according to default rules! Launching failsafe browser instead!");
						UaUxController.OpenFailsafeBrowser(text, isTopLevel: true);
					}
				}
				catch
				{
				}
			}
			// The logger is stopped before its own log folders are purged and the user folders are
			// removed.
			_fileLogger?.Stop();
			DirectoryHelper.DeleteDirectory(AppDirectories.UserWebViewFolderPath);
			FileLogger.PurgeLogFolders(AppDirectories.UserLogFolderPath, "Elsavex.UserAgent");
			DirectoryHelper.DeleteIfEmpty(AppDirectories.UserLogFolderPath);
			DirectoryHelper.DeleteIfEmpty(AppDirectories.UserFolderPath);
		}
		catch (Exception ex)
		{
			LogMessage(this, LogMessageType.Error, "App::OnUninstall() - exception caught", ex);
		}
		finally
		{
			// Program sets ShutdownMode to OnExplicitShutdown, so without this call the uninstall
			// run would keep the process alive.
			Shutdown();
		}
	}
	protected override void OnExit(ExitEventArgs e)
	{
		LogMessage(LogMessageType.Info, "Application is stopping...");
		// The controller finishes before the logger stops, so anything it logs while exiting still
		// reaches the log file.
		_ux?.ProcessAppExit();
		_fileLogger?.Stop();
	}
	public void LogMessage(LogMessageType messageLogType, string message, Exception? exception = null)
	{
		GlobalLogMessage(this, messageLogType, message, exception);
	}
	public static ProductInfo ProductInfo { get; private set; }
	/// <summary>
	/// Queues the work on the UI dispatcher and returns at once; it does nothing when no
	/// Application or dispatcher exists.
	/// </summary>
	public static void ShowConsole()
	{
		if (Current?.Dispatcher != null)
		{
			_ = Current.Dispatcher.BeginInvoke(new Action(delegate
			{
				InitConsole(show: true);
			}));
		}
	}
	public static void HideConsole()
	{
		if (Current?.Dispatcher != null)
		{
			_ = Current.Dispatcher.BeginInvoke(new Action(delegate
			{
				_console?.Hide();
			}));
		}
	}
	private static void StaticInit()
	{
		try
		{
			// Product info must come first: the directory names are derived from it, and the
			// logger's folder comes from those directories.
			ProductInfo = new ProductInfo
			{
				ProductId = 7,
				AppName = "Elsavex.UserAgent",
				AppNameShort = "UserAgent",
				ExeName = "Elsavex.UserAgent.exe",
				CompanyFullName = "Torvabex, LP",
				CompanyNameShort = "Torvabex"
			};
			AppDirectories.InitializeAppDirectoryNames(ProductInfo);
			_fileLogger = new FileLogger(AppDirectories.UserLogFolderPath, ProductInfo.AppName, GetEncryptionKey());
			GlobalLogMessage(null, LogMessageType.Info, "User Agent is starting...");
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			CommandLineArgs = new CommandLineArgs(commandLineArgs);
			// GetSentryEnv reads CommandLineArgs, so Sentry starts once it is set.
			InitSentry();
			// Because IsDebug is false, the console is shown only with showConsole; otherwise it
			// is created hidden so ShowConsole can reveal it later.
			InitConsole(CommandLineArgs.ContainsKey("showConsole") || IsDebug);
			GlobalLogMessage(null, LogMessageType.Info, "Starting with raw commandline: " + string.Join(" ", commandLineArgs));
			SetWorkingDirectory();
		}
		catch (Exception ex)
		{
			// Any start-up failure surfaces as this one exception type, with the original kept as
			// the inner exception.
			throw new UserAgentInitializationFailure("App::StaticInit - Unexpected exception. Cannot start.", ex);
		}
	}
	protected static void InitConsole(bool show)
	{
		try
		{
			// Keeps one window at a time. The Closed handler unsubscribes itself and clears the
			// field, so the next call builds a fresh window rather than reusing a closed one,
			// which WPF cannot show again.
			if (_console == null)
			{
				_console = new ConsoleWindowHost("Elsavex.Agent (Remote)", 150);
				EventHandler handler = null;
				handler = delegate
				{
					((Window)_console).Closed -= handler;
					_console = null;
				};
				((Window)_console).Closed += handler;
			}
			if (show)
			{
				((Window)_console).Show();
			}
		}
		catch (Exception ex)
		{
			// Errors are logged rather than thrown, so a console failure does not stop start-up.
			GlobalLogMessage(null, LogMessageType.Error, "App::InitConsole() exception", ex);
		}
	}
	public static AESKeyParams? GetEncryptionKey(bool nonDebug = false)
	{
		// nonDebug forces the key. Otherwise debug builds get null, and since IsDebug is false the
		// key is returned either way.
		if (nonDebug)
		{
			return new AESKeyParams(Torvabex.Client.Common.Encryption.PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp1, 16), Torvabex.Client.Common.Encryption.PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp2, 32));
		}
		if (IsDebug)
		{
			return null;
		}
		return new AESKeyParams(Torvabex.Client.Common.Encryption.PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp1, 16), Torvabex.Client.Common.Encryption.PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp2, 32));
	}
	public void LogMessage(object sender, LogMessageType messageLogType, string message, Exception? exception = null)
	{
		GlobalLogMessage(sender, messageLogType, message, exception);
	}
	internal void LogConsoleMessage(FileLogMsg payload)
	{
		LogMessageType messageLogType = payload.MessageLevel;
		string message = payload.Message;
		Exception exception = payload.Exception;
		// Console output runs on the thread pool so the caller is not blocked; nothing is written
		// unless the console exists and is visible.
		_ = Task.Run(delegate
		{
			ConsoleWindowHost console = _console;
			if (console != null && console.Visibility == Visibility.Visible)
			{
				if (exception != null)
				{
					message = "Exception caught: '" + message + "'";
				}
				_console.ConsoleWriteLine(messageLogType, $"{DateTime.Now}, {message}");
				if (exception != null)
				{
					string exceptionText = exception.ToString();
					// Only the first 200 characters of the exception text are shown: a
					// 500-character trace is cut to 200, while a 120-character one stays whole.
					_console.ConsoleWriteLine(messageLogType, exceptionText.Substring(0, Math.Min(200, exceptionText.Length)));
				}
			}
		});
	}
	public static void GlobalLogMessage(object? caller, LogMessageType messageLogType, string message, Exception? exception = null)
	{
		// Static so it works before any App instance exists. Messages logged before StaticInit
		// creates the file logger skip the file but still reach Sentry and the console.
		_fileLogger?.LogMessage(new FileLogMsg(messageLogType, message, exception), true);
		NotifySentry(caller, messageLogType, message, exception);
		_ = Task.Run(delegate
		{
			ConsoleWindowHost console = _console;
			if (console != null && console.Visibility == Visibility.Visible)
			{
				if (exception != null)
				{
					message = "Exception caught: '" + message + "'";
				}
				// Unlike LogConsoleMessage, these lines carry a "UA:" prefix.
				_console.ConsoleWriteLine(messageLogType, $"UA: {DateTime.Now}, {message}");
				if (exception != null)
				{
					string exceptionText = exception.ToString();
					_console.ConsoleWriteLine(messageLogType, "UA: " + exceptionText.Substring(0, Math.Min(200, exceptionText.Length)));
				}
			}
		});
	}
	public static bool IsDebug => false;
	private static void SetWorkingDirectory()
	{
		string directoryName = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
		GlobalLogMessage(null, LogMessageType.Info, "Overriding the current working directory to '" + directoryName + "'");
		// Makes relative paths resolve against the executable's folder, whatever directory
		// launched the process.
		Directory.SetCurrentDirectory(directoryName);
	}
	public static CommandLineArgs CommandLineArgs { get; private set; }
	private static void InitSentry()
	{
		try
		{
			string sentryEnv = GetSentryEnv();
			string dsn = "YOUR_SENTRY_DSN";
			// A failing Init is swallowed below, so start-up continues without error reporting.
			Sentry.SentrySdk.Init(delegate(Sentry.SentryOptions options)
			{
				options.Dsn = dsn;
				options.Environment = sentryEnv;
				options.AutoSessionTracking = true;
				// Global mode keeps one Sentry scope for the whole process, which suits a desktop
				// app with many threads.
				options.IsGlobalModeEnabled = true;
			});
		}
		catch (Exception)
		{
		}
	}
	public static string GetSentryEnv()
	{
		string text = null;
		if (CommandLineArgs.ContainsKey("sentryEnv"))
		{
			text = CommandLineArgs["sentryEnv"];
		}
		// An empty sentryEnv value falls back just like a missing one; with IsDebug false the
		// fallback is Production.
		if (string.IsNullOrEmpty(text))
		{
			text = (IsDebug ? "Local_Test" : "Production");
		}
		return text;
	}
	private static Exception? NotifySentry(object? sender, LogMessageType messageLogType, string message, Exception? exception = null)
	{
		// Only messages carrying an exception reach Sentry, and of those only Alert, Error and
		// Critical: an Error without an exception, or a Warn with one, is skipped.
		if (exception == null)
		{
			return null;
		}
		try
		{
			switch (messageLogType)
			{
			case LogMessageType.Alert:
			case LogMessageType.Error:
			case LogMessageType.Critical:
				Sentry.SentrySdk.CaptureException(exception, delegate(Sentry.Scope s)
				{
					s.SetExtra("ContextMessage(UA)", message);
				});
				break;
			}
			return null;
		}
		catch (Exception result)
		{
			// A Sentry failure is returned rather than thrown, so logging never throws;
			// GlobalLogMessage ignores the returned value.
			return result;
		}
	}
}

using Agent.Services;
using Elsavex.UserAgent.Controllers;
using Elsavex.UserAgent.Extensions;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Threading;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;

namespace Elsavex.UserAgent.Windows;

/// <summary>
/// Splash window showing the page at the agent's splash settings Url; it closes itself after
/// Timeout and tells the controller through OnSplashClose.
/// </summary>
public partial class SplashWindow : Window
{
    private readonly UaUxController _owner;
    private readonly IMessageLog _log;
    private DispatcherTimer _timer;

    public SplashWindow(UserWindowSettings settings, UaUxController owner, IMessageLog log)
    {
        InitializeComponent();
        SplashSettings = settings;
        _owner = owner;
        _log = log;
        Closed += SplashWindow_Closed;
    }

    public UserWindowSettings SplashSettings { get; }

    public TimeSpan Timeout { get; set; }

    /// <summary>
    /// Called from the message thread, so it runs on the window's dispatcher.
    /// </summary>
    public void ShowSplash()
    {
        Dispatcher.Invoke(async () =>
        {
            try
            {
                var position = WindowExtension.SetWindowPosition(Width, Height, SplashSettings.Position);
                if (position != null)
                {
                    Left = position[0];
                    Top = position[1];
                }

                Show();

                _timer = new DispatcherTimer { Interval = Timeout };
                _timer.Tick += (s, e) => Close();
                _timer.Start();

                var environment = await CoreWebView2Environment.CreateAsync(null, AppDirectories.UserWebViewFolderPath);
                await webView.EnsureCoreWebView2Async(environment);
                webView.CoreWebView2.Navigate(SplashSettings.Url);
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Error, "SplashWindow::ShowSplash - Exception caught", ex);
            }
        });
    }

    private void SplashWindow_Closed(object sender, EventArgs e)
    {
        _timer?.Stop();
        webView.Dispose();
        _owner.OnSplashClose();
    }
}

using Agent.AppEvents.EventData;
using Agent.WebMessaging.Messages.MessagePayloads;
using Elsavex.UserAgent.Controllers;
using Elsavex.UserAgent.Extensions;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Threading;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;

namespace Elsavex.UserAgent.Windows;

/// <summary>
/// Pop-up window showing the HTML the agent sends. The page reports a button press by posting
/// JSON {ButtonId, ActionId, ContextData} through window.chrome.webview.postMessage; the window
/// then closes. Closing by the user is reported as closed, running out of Timeout as timed out;
/// ClosePopUp closes without a report.
/// </summary>
public partial class ExPopUpWindow : Window
{
    private readonly string _html;
    private readonly ExPopShowPayload _payload;
    private readonly UaUxController _owner;
    private readonly IMessageLog _log;
    private DispatcherTimer _timer;
    private bool _closeReported;

    public ExPopUpWindow(string html, ExPopShowPayload payload, UaUxController owner, IMessageLog log)
    {
        InitializeComponent();
        _html = html;
        _payload = payload;
        _owner = owner;
        _log = log;
        ShowInTaskbar = payload.ShowPopUpParams?.ShowInTaskbar ?? false;
        Closed += ExPopUpWindow_Closed;
    }

    /// <summary>
    /// Null: the pop-up stays until the user closes it or presses a button.
    /// </summary>
    public TimeSpan? Timeout { get; set; }

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Called from the message thread, so it runs on the window's dispatcher.
    /// </summary>
    public void ShowPopUp()
    {
        Dispatcher.Invoke(async () =>
        {
            try
            {
                var position = WindowExtension.SetWindowPosition(Width, Height,
                    _payload.IterableData?.DisplayPosition ?? _payload.ShowPopUpParams?.ScreenPosition);
                if (position != null)
                {
                    Left = position[0];
                    Top = position[1];
                }

                Show();

                if (Timeout.HasValue)
                {
                    _timer = new DispatcherTimer { Interval = Timeout.Value };
                    _timer.Tick += Timer_Tick;
                    _timer.Start();
                }

                var environment = await CoreWebView2Environment.CreateAsync(null, AppDirectories.UserWebViewFolderPath);
                await webView.EnsureCoreWebView2Async(environment);
                webView.WebMessageReceived += WebView_WebMessageReceived;
                webView.CoreWebView2.NavigateToString(_html ?? string.Empty);
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Error, "ExPopUpWindow::ShowPopUp - Exception caught", ex);
            }
        });
    }

    public void ClosePopUp()
    {
        _closeReported = true;
        Close();
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        _timer.Stop();
        _owner.OnExPopUpTimeoutEvent(_payload);
        ClosePopUp();
    }

    private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var pressed = JsonConvert.DeserializeObject<ExPopUpButtonPressedPayload>(e.WebMessageAsJson);
            if (pressed == null)
            {
                return;
            }
            pressed.IterableData ??= _payload.IterableData;
            _owner.OnPopUpButtonEvent(new ExPopUpButtonActionEventData(pressed));
            ClosePopUp();
        }
        catch (Exception ex)
        {
            _log.LogMessage(this, LogMessageType.Error, "ExPopUpWindow::WebMessageReceived - Exception caught", ex);
        }
    }

    private void ExPopUpWindow_Closed(object sender, EventArgs e)
    {
        _timer?.Stop();
        IsDisposed = true;
        webView.Dispose();
        if (!_closeReported)
        {
            _owner.OnExPopUpCloseEvent(_payload);
        }
    }
}

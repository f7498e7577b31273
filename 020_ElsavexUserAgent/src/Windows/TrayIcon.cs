/*
 * Owns the Windows Forms notification-area icon and its context menu. It turns agent state
 * (licensed, paused, connected, unsupported VPN, DNS switched externally) into the icon image, the
 * tooltip text and which menu items are visible. Each setter stores a flag and calls
 * ManageTrayState, which rebuilds the whole display on the UI thread from the current flags, so
 * only the latest values matter, not the order of calls. Menu clicks and a double-click raise the
 * public events for the host to act on. Initialize must run first, because ManageTrayState uses
 * the menu items and the NotifyIcon it creates.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using Elsavex.UserAgent.Extensions;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Elsavex.UserAgent.Windows;

public class TrayIcon
{
    /// <summary>
    /// Each event starts with an empty handler, so it can be raised without a null check even when
    /// nothing has subscribed.
    /// </summary>
    public event EventHandler ShowUI    = (s, e) => { };
    public event EventHandler PauseApplication = (s, e) => { };
    public event EventHandler ResumeApplication = (s, e) => { };
    public event EventHandler ExitApplication = (s, e) => { };

    // These are the status strings displayed in the tooltip on hover:
    private const string PAUSED_TEXT = "Elsavex Safe - Paused";
    private const string ACTIVE_TEXT = "Elsavex Safe - On";
    private const string UNLICENSED_TEXT = "Elsavex Safe - Not Licensed";
    private const string DISCONNECTED_TEXT = "Waiting for Internet...";
    private const string DNSSWITCHEDEXTERNALLY_TEXT = "DNS Switched Outside of Elsavex";
    private const string SCANNING_TEXT = "Scanning your system...";

    private const string UNSUPPORTED_VPN_TEXT = "Elsavex Safe - Browser-only Protections Active";

    private readonly object _lock = new();

    /// <summary>
    /// The flags are written by setters on the caller's thread and read inside the UI-thread
    /// callback of ManageTrayState. Licensed starts true, so the tray shows the active state until
    /// told otherwise.
    /// </summary>
    private volatile bool _isLicensed = true;

    private IMessageLog _log;
    private NotifyIcon _trayIcon;
    private ContextMenuStrip _contextMenu;

    private System.Windows.Forms.Timer _hideMenuTimeout;

    private ToolStripItem _pauseItem;
    private ToolStripItem _resumeItem;
    private ToolStripItem _unlicensedItem;

    /// <summary>
    /// Starts false, so until SetConnected(true) arrives, ManageTrayState shows the
    /// waiting-for-internet text and the paused icon.
    /// </summary>
    private volatile bool _isConnected;
    private volatile bool _isPaused;
    private volatile bool _isScanning;
    private volatile bool _isUnsupportedVpn;
    
    private volatile bool _isDNSSwitchedExternally;

    /// <summary>
    /// Each state icon falls back to the executable's associated icon when its embedded resource
    /// cannot be loaded.
    /// </summary>
    private Icon ElsavexPausedIcon { get; set; }
    private Icon ElsavexUnlicensedIcon { get; set; }
    private Icon ElsavexUnsupportedVpnIcon { get; set; }

    /// <summary>
    /// Builds the menu first so it can be attached to the new NotifyIcon. Both the state icons and
    /// the default icon come from the embedded resources or the executable.
    /// </summary>
    public void Initialize(ProductInfo productInfo, IMessageLog log)
    {
        _log = log;
        InitContextMenu();

        ElsavexPausedIcon = GetEmbeddedIcon("Elsavex.UserAgent.Resources.Elsavex_Paused.ico") ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ElsavexUnlicensedIcon = GetEmbeddedIcon("Elsavex.UserAgent.Resources.Elsavex_Unlicensed.ico") ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ElsavexUnsupportedVpnIcon = GetEmbeddedIcon("Elsavex.UserAgent.Resources.Elsavex_Unsupported_VPN.ico") ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        _trayIcon = new NotifyIcon();
        _trayIcon.Text = productInfo.AppName;
        _trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        _trayIcon.Visible = true;
        _trayIcon.ContextMenuStrip = _contextMenu;
        _trayIcon.MouseDown += _trayIcon_Click;
        _trayIcon.DoubleClick += _trayIcon_DoubleClick;

        // This timer auto-hides the menu. Leaving the menu starts it, re-entering stops it, and
        // about 2000 ms after leaving it hides the menu unless the cursor is inside the menu's
        // Region.
        _hideMenuTimeout = new System.Windows.Forms.Timer
        {
            Interval = 2000
        };
        _hideMenuTimeout.Tick += (s, e) =>
        {
            // Stopping at once makes each mouse-leave produce at most one tick.
            _hideMenuTimeout.Stop();
            var menuBounds = _trayIcon?.ContextMenuStrip?.Region;

            // Find out if we can still see the context menu:
            bool? menuIsNotVisible = !menuBounds?.IsVisible(Cursor.Position);

            // A null Region, or a null menu, makes the bool? null, which counts as not visible, so
            // the menu is hidden.
            if (menuIsNotVisible.GetValueOrDefault(true))
            {
                _trayIcon?.ContextMenuStrip?.Hide();
            }
        };
    }

    private void InitContextMenu()
    {
        _contextMenu = new ContextMenuStrip();
        _contextMenu.TopLevel = true;

        _contextMenu.MouseLeave += (s, a) =>
            {
                _hideMenuTimeout.Start();
            };

        _contextMenu.MouseEnter += (s, a) =>
            {
                _hideMenuTimeout.Stop();
            };

        // When a resource is missing the image is null; the item is still added, just without an
        // image.
        Image resumeIcon = GetEmbeddedIcon("Elsavex.UserAgent.Resources.Play_Icon.ico")?.ToBitmap();
        Image pauseIcon = GetEmbeddedIcon("Elsavex.UserAgent.Resources.Pause_Icon.ico")?.ToBitmap();

        _contextMenu.Items.Add("Manage", null, _context_ShowUI_Click);

        _pauseItem =  _contextMenu.Items.Add("Pause Protection", pauseIcon, _context_Pause_Click);

        _resumeItem = _contextMenu.Items.Add("Resume Protection", resumeIcon, _context_Resume_Click);

        _unlicensedItem = _contextMenu.Items.Add("Not Licensed");

        _contextMenu.Items.Add("Quit", null, _context_Exit_Click);

        // Starting menu: Manage, Pause and Quit show. Resume and the disabled Not Licensed label
        // stay hidden until ManageTrayState changes them.
        _resumeItem.Visible = false;
        _unlicensedItem.Enabled = false;
        _unlicensedItem.Visible = false;
    }

    public void SetScanningState(bool isScanning)
    {
        _isScanning = isScanning;
        ManageTrayState();
    }

    public void SetLicensed(bool isLicensed)
    {
        _isLicensed = isLicensed;
        ManageTrayState();
    }

    public void SetConnected(bool isConnected)
    {
        _isConnected = isConnected;
        ManageTrayState();
    }

    /// <summary>
    /// Redraws only when the value changes, whereas the other setters always call ManageTrayState.
    /// </summary>
    public void SetUnsupportedVpn(bool isUnSupportedVpn)
    {
        if (_isUnsupportedVpn != isUnSupportedVpn)
        {
            _isUnsupportedVpn = isUnSupportedVpn;
            ManageTrayState();
        }
    }

    public void SetDnsSwitchedExternally(bool isDnsSwitchedExternally)
    {
        _isDNSSwitchedExternally = isDnsSwitchedExternally;
        ManageTrayState();
    }

    /// <summary>
    /// Precedence: unlicensed overrides everything and returns early. Otherwise paused or running
    /// (running with an unsupported VPN gets its own icon and text) sets the base, then
    /// disconnected and then DNS switched externally overwrite the text and icon. For example,
    /// licensed, paused and disconnected gives the text "Waiting for Internet...", the paused icon,
    /// and a visible Resume item.
    /// </summary>
    public void ManageTrayState()
    {
        // this needs to run on the UI thread:
        WindowExtension.InvokeOnUIThread(() =>
        {
            lock (_lock)
            {
                // Returning here leaves Pause and Resume hidden, so the user cannot pause or
                // resume while unlicensed.
                if (_isLicensed == false)
                {
                    /* Elsavex_Unlicensed */
                    _resumeItem.Visible = false;
                    _pauseItem.Visible = false;
                    _unlicensedItem.Visible = true;
                    _trayIcon.Text = UNLICENSED_TEXT;
                    _trayIcon.Icon = ElsavexUnlicensedIcon;

                    // after you set the unlicensed state here get out
                    // remainign logic doesn't matter
                    return;
                }
                else
                {
                    _resumeItem.Visible = false;
                    _pauseItem.Visible = true;
                    _unlicensedItem.Visible = false;
                    _trayIcon.Text = ACTIVE_TEXT;
                    _trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }

                // is the agent paused?
                if (_isPaused)
                {
                    _resumeItem.Visible = true;
                    _pauseItem.Visible = false;
                    _trayIcon.Icon = ElsavexPausedIcon;
                    _trayIcon.Text = PAUSED_TEXT;
                }
                else
                {
                    _resumeItem.Visible = false;
                    _pauseItem.Visible = true;

                    // the agent is not pasused, but the VPN is not supported:
                    if (_isUnsupportedVpn)
                    {
                        _trayIcon.Icon = ElsavexUnsupportedVpnIcon;
                        _trayIcon.Text = UNSUPPORTED_VPN_TEXT;
                    }
                    else
                    {
                        _trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                        _trayIcon.Text = ACTIVE_TEXT;
                    }
                }

                // Disconnected overrides the ONLINE state, but not PAUSED state
                if (_isConnected == false)
                {
                    _trayIcon.Text = DISCONNECTED_TEXT;
                    _trayIcon.Icon = ElsavexPausedIcon;
                }

                // Checked last, so its text wins over the disconnected text when both flags are
                // set.
                if(_isDNSSwitchedExternally)
                {
                    _trayIcon.Text = DNSSWITCHEDEXTERNALLY_TEXT;
                    _trayIcon.Icon = ElsavexPausedIcon;
                }
            }
        });
    }

    public void MakePauseAvailable()
    {
        _isPaused = false;
        ManageTrayState();
    }

    public void MakeResumeAvailable()
    {
        _isPaused = true;
        ManageTrayState();
    }

    /// <summary>
    /// Quit calls this before ExitApplication so the icon disappears right away.
    /// </summary>
    public void ClearTrayIcon()
    {
        // Hide tray icon, otherwise it will remain shown until user mouses over it
        if(_trayIcon != null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
    }

    //Action - Right mouse click
    private void _trayIcon_Click(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            // Opens the context menu on right mouse-down by calling NotifyIcon's non-public
            // ShowContextMenu method through reflection.
            var method = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);

            method.Invoke(_trayIcon, null);
        }
    }

    private void _trayIcon_DoubleClick(object sender, EventArgs e)
    {
        ShowUI(this, new EventArgs());
    }


    private void _context_Exit_Click(object sender, EventArgs e)
    {
        ClearTrayIcon();
        ExitApplication(this, new EventArgs());
    }

    private void _context_ShowUI_Click(object sender, EventArgs e) => ShowUI(this, new EventArgs());

    /// <summary>
    /// Sets the paused flag and redraws before raising PauseApplication, so the menu switches to
    /// Resume right after the click.
    /// </summary>
    private void _context_Pause_Click(object sender, EventArgs e)
    {
        _isPaused = true;
        ManageTrayState();
        PauseApplication(this, new EventArgs());
    }

    private void _context_Resume_Click(object sender, EventArgs e)
    {
        // Mirrors Pause: the menu switches back to Pause before ResumeApplication is raised.
        _isPaused = false;
        ManageTrayState();
        ResumeApplication(this, new EventArgs());
    }

    /// <summary>
    /// Returns null both when the resource name is absent, logged at Debug, and when loading
    /// throws, logged at Warning. Callers supply their own fallback or do without.
    /// </summary>
    private Icon? GetEmbeddedIcon(string resourceName)
    {
        try
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (s != null)
                    return new Icon(s);

                _log.LogMessage(this, LogMessageType.Debug, "TrayIcon::GetEmbeddedIcon() - could not get " + resourceName, null);
                return null;
            }
        }
        catch (Exception ex)
        {
            _log.LogMessage(this, LogMessageType.Warning, "TrayIcon::GetEmbeddedIcon() - could not get " + resourceName, ex);
            return null;
        }
    }

    /// <summary>
    /// Sets the tooltip directly without touching any flag, so the next ManageTrayState call
    /// overwrites it.
    /// </summary>
    internal void SetText(string text) => _trayIcon.Text = text;
}

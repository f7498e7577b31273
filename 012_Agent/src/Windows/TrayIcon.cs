/*
 * Tray icon whose context menu and mouse actions raise ShowUI, pause, resume and exit events for
 * the owner to handle. Inititilaize must be called once with product info before any other use. It
 * builds the menu, shows the icon and sets up a timer that hides the menu two seconds after the
 * pointer leaves it. MakePauseAvailable and MakeResumeAvailable each leave exactly one of the
 * pause and resume items visible.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

using Torvabex.Client.Common;

namespace Agent.Windows
{
	public class TrayIcon
	{
		private NotifyIcon _trayIcon;
		private ContextMenuStrip _contextMenu;
		private Timer _hideMenuTimeout;

        /// <summary>
        /// Each event starts with an empty handler that outside code cannot remove, so Invoke is
        /// never called on null.
        /// </summary>
        public event EventHandler ShowUI = (a, b) => { };
        public event EventHandler PauseApplication = (a, b) => { };
        public event EventHandler ResumeApplication = (a, b) => { };
        public event EventHandler ExitApplication = (a, b) => { };

        ToolStripItem _pauseItem;
		ToolStripItem _resumeItem;

		public void Inititilaize(ProductInfo productInfo)
		{
			// The menu is built first because the icon is given it below. Its mouse handlers read
			// _hideMenuTimeout only when they fire, which is after the timer has been created.
			InitContextMenu();

			_trayIcon = new NotifyIcon();
			_trayIcon.Text = productInfo.AppName;
			_trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			_trayIcon.Visible = true;

			_trayIcon.ContextMenuStrip = _contextMenu;

			_trayIcon.MouseDown += _trayIcon_Click;
			_trayIcon.DoubleClick += _trayIcon_DoubleClick;

			_hideMenuTimeout = new Timer();
			_hideMenuTimeout.Interval = 2000;
			// On each tick the timer stops itself, so each time the pointer leaves, the menu is
			// hidden at most once. The menu is hidden unless the cursor is inside its region, and
			// a null Region counts as outside.
			_hideMenuTimeout.Tick += (s, e) =>
			{
				_hideMenuTimeout.Stop();
				if (_trayIcon.ContextMenuStrip.Region?.IsVisible(Cursor.Position) != true)
				{
					_trayIcon.ContextMenuStrip.Hide();
				}
			};
		}

		private void InitContextMenu()
		{
			_contextMenu = new ContextMenuStrip();
			_contextMenu.TopLevel = true;
			_contextMenu.MouseLeave += (s, a) => _hideMenuTimeout.Start();
			_contextMenu.MouseEnter += (s, a) => _hideMenuTimeout.Stop();
			_contextMenu.Items.Add("Open", null, _context_ShowUI_Click);
			_pauseItem = _contextMenu.Items.Add("Pause Protection", null, _context_Pause_Click);
			_resumeItem = _contextMenu.Items.Add("Resume Protection", null, _context_Resume_Click);
			_contextMenu.Items.Add("Quit", null, _context_Exit_Click);

			// by default the pause item is shown since the app starts in a running state
			_resumeItem.Visible = false;
		}

		public void MakePauseAvailable()
		{
			_resumeItem.Visible = false;
			_pauseItem.Visible = true;
		}

		public void MakeResumeAvailable()
		{
			_resumeItem.Visible = true;
			_pauseItem.Visible = false;
		}

		public void ClearTrayIcon()
		{
			if (_trayIcon != null)
			{
				_trayIcon.Visible = false;
				_trayIcon.Dispose();
			}
		}

		private void _trayIcon_Click(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				// A right mouse-down opens the menu through NotifyIcon's non-public
				// ShowContextMenu, found by reflection.
				var mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
				mi.Invoke(_trayIcon, null);
			}
		}

		private void _trayIcon_DoubleClick(object sender, EventArgs e)
		{
			ShowUI.Invoke(this, new EventArgs());
		}

		private void _context_Exit_Click(object sender, EventArgs e)
		{
			// The icon is removed before ExitApplication is raised, so it is already gone while
			// the handlers run.
			ClearTrayIcon();
			ExitApplication.Invoke(this, new EventArgs());
		}

		private void _context_ShowUI_Click(object sender, EventArgs e)
		{
			ShowUI.Invoke(this, new EventArgs());
		}

		private void _context_Pause_Click(object sender, EventArgs e)
		{
			if (PauseApplication != null)
			{
				PauseApplication.Invoke(this, new EventArgs());
			}
		}

		private void _context_Resume_Click(object sender, EventArgs e)
		{
			if (ResumeApplication != null)
			{
				ResumeApplication.Invoke(this, new EventArgs());
			}
		}
	}
}

/*
 * Collapses the top toolbar row of this console control to a third of its loaded height five
 * seconds after loading, and restores it while the mouse is over the border. A System.Timers.Timer
 * starts on load and fires on a worker thread. Its handler stops the timer and hands the shrink to
 * the UI dispatcher. Leaving the border rearms the timer.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Timer = System.Timers.Timer;

namespace DnsPrototype
{
    /// <summary>
    /// Interaction logic for ConsoleWindow.xaml
    /// </summary>
    public partial class ConsoleWindow : UserControl
    {
        private Timer _gridHideTimer = new Timer(5000);
        private double _originalToolBarHeight;

        public event PropertyChangedEventHandler PropertyChanged = (d, e) => { };

        public ConsoleWindow()
        {
            InitializeComponent();
        }

        public RowDefinition ToolbarRow
        {
            get => this.mainGrid.RowDefinitions.Count > 0 ? this.mainGrid.RowDefinitions[0] : null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Captured once at load, so every later shrink and restore is relative to this height;
            // if the grid has no rows it falls back to 3.
            _originalToolBarHeight = this.ToolbarRow?.ActualHeight ?? 3;
            _gridHideTimer.Elapsed += Timer_Elapsed;
            _gridHideTimer.Start();
        }


        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (propertyName is not null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.ToolbarRow == null)
                return;
            this.ToolbarRow.Height = new GridLength(_originalToolBarHeight);
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            // Rearms the five-second countdown only when it is not already running.
            if (!_gridHideTimer.Enabled)
            {
                _gridHideTimer.Interval = 5000;
                _gridHideTimer.Start();
            }
        }

        private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Stopping first makes each countdown one-shot, so the next hide waits for a later
            // mouse leave.
            _gridHideTimer.Stop();
            Action action = () => { this.HideToolBar(); };
            // Elapsed runs on a thread-pool thread, but row heights can only be changed on the UI
            // thread. If there is no current application, nothing happens.
            if (System.Windows.Application.Current?.Dispatcher?.CheckAccess() ?? false)
                action();
            else
                // Dispatch the call to the UI thread.
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Normal);
        }

        private void HideToolBar()
        {
            if (this.ToolbarRow == null)
                return;
            // For example, a 30-unit row shrinks to 10, and Border_MouseEnter sets it back to 30.
            this.ToolbarRow.Height = new GridLength(_originalToolBarHeight / 3);
        }
    }
}

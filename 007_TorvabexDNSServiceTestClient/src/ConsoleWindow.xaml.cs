/*
 * Shrinks the console's top grid row to a third of its loaded height after five seconds and
 * restores it while the pointer is over the border. Loading records the row height and starts a
 * shared timer, and leaving the border starts that timer again. The timer's Elapsed callback runs
 * off the UI thread, so it is sent to the application dispatcher before the row is resized.
 */
using Torvabex.DNS.Service.TestClient.VM;
using System.CodeDom;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Torvabex.DNS.Service.TestClient
{
    /// <summary>
    /// Interaction logic for ConsoleWindow.xaml
    /// </summary>
    public partial class ConsoleWindow : UserControl
    {
        public event PropertyChangedEventHandler PropertyChanged = (d, e) => { };
        private double _originalToolBarHeight;
        /// <summary>
        /// One timer is shared by the load and mouse-leave handlers, and it is stopped at each
        /// expiry, so each start gives a single five-second countdown.
        /// </summary>
        private Timer _gridHideTimer = new Timer(5000);

        public ConsoleWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when the grid has no row definitions, and every handler checks for this before
        /// resizing.
        /// </summary>
        public RowDefinition? ToolbarRow => mainGrid.RowDefinitions.Count > 0 ? mainGrid.RowDefinitions[0] : null;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Falls back to 3 when there is no toolbar row; a row that is 30 high at load is
            // hidden to 10 and restored to 30.
            _originalToolBarHeight = ToolbarRow?.ActualHeight ?? 3;
            _gridHideTimer.Elapsed += Timer_Elapsed;
            _gridHideTimer.Start();
        }

        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (propertyName is not null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            if(ToolbarRow is null)
                return;
        
            ToolbarRow.Height = new GridLength(_originalToolBarHeight);
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            // A countdown that is already running is left as it is rather than begun again.
            if (!_gridHideTimer.Enabled)
            {
                _gridHideTimer.Interval = 5000;
                _gridHideTimer.Start();
            }
        }

        private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Stopping first makes the timer fire once per start rather than every five seconds.
            _gridHideTimer.Stop();
            Action a = () =>
            {
                HideToolBar();
            };

            // Row heights must be set on the UI thread; when there is no application or
            // dispatcher, the row is not hidden.
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                a();
            }
            else
            {
                Application.Current?.Dispatcher?.BeginInvoke(a);
            }
        }

        private void HideToolBar()
        {
            if (ToolbarRow is null)
                return;

            ToolbarRow.Height = new GridLength(_originalToolBarHeight / 3);
        }
    }
}

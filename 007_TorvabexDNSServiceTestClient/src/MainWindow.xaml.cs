/*
 * When the main window closes, it disconnects from the service through the view model's command,
 * but only if its data context is a TestClientVM.
 */
using Torvabex.DNS.Service.TestClient.VM;
using System.ComponentModel;
using System.Windows;

namespace Torvabex.DNS.Service.TestClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            (DataContext as TestClientVM)?.DisconnectCommand.Execute(this);
        }
    }
}

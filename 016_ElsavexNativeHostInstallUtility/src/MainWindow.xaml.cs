/*
 * Creates the view model as the window's binding context and, after the window loads, has it
 * import extension IDs from any existing host manifest.
 */
using Elsavex.NativeHost.InstallUtility.VM;
using System.Windows;
using System.Windows.Controls;

namespace Elsavex.NativeHost.InstallUtility;

public partial class MainWindow : Window
{
    private UtilityVM _vm;

    public MainWindow()
    {
        InitializeComponent();

        DataContext = _vm = new UtilityVM();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _vm.InitializeInstall();
    }
}

using System.Windows;

namespace Elsavex.NativeHost.InstallUtility;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}

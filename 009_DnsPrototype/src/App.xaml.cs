using System.Windows;

namespace DnsPrototype
{
    public partial class App : Application
    {
    }
}

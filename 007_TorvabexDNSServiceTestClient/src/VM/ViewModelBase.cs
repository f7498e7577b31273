/*
 * Base for view models that raise PropertyChanged. The empty default handler lets the event be
 * raised with no subscribers, and CallerMemberName supplies the calling property's name.
 */
using System.ComponentModel;

namespace Torvabex.DNS.Service.TestClient.VM
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = (d, e) => { };

        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if(propertyName is not null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

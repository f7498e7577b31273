using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Elsavex.NativeHost.InstallUtility.VM;
/// <summary>
/// Base for view models that raise PropertyChanged for bound controls.
/// </summary>
public class ViewModelBase : INotifyPropertyChanged
{
    /// <summary>
    /// Event to notify bound controls of VM property changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate{};

    /// <summary>
    /// Notifies binding controls that a value has changed.
    /// </summary>
    public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // The handler list starts as an empty delegate, so it is never null and needs no check; a
        // null name raises nothing.
        if (propertyName != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}

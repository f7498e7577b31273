/*
 * Base for view models that raise PropertyChanged. The empty initial handler keeps the event from
 * ever being null, and a null name is ignored.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DnsPrototype.ViewModel
{
	internal class ViewModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged = delegate
		{
		};

		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (propertyName != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}

}

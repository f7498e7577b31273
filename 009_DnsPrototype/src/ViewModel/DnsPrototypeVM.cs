/*
 * Backs the main DNS prototype window: it holds the server addresses and flags the view binds to,
 * starts and stops the model through relay commands, and sends all log output to a console view
 * model. Most setters also write their value straight to the registry state, so that the next
 * session can offer it back. ViewContentRendered decides at startup whether to restore those
 * values or clear them. Turning HTTPS on first probes both servers for DNS over HTTPS, and the
 * flag falls back to off when either probe fails.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using DnsPrototype.Model;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DnsPrototype.ViewModel
{
	internal class DnsPrototypeVM : ViewModelBase, IMessageLog
	{
		private DnsProtypeModel _model;
		private ConsoleLogVM _consoleWindowVM;

		private DnsBlockingVM _dnsBlockingVM;

		private bool _switchLocal;

		private string _primaryDNS;

		private string _secondaryDNS;

		public DnsPrototypeVM()
		{
			_primaryDNS = "149.112.112.254";
			_secondaryDNS = "149.112.149.254";
			_switchLocal = false;
			// Start is enabled only when both address fields hold IPs and the model is idle, and
			// Stop only while the model runs.
			Start = new RelayCommand((object param) => CanExecuteStartCommand(param), delegate (object param)
			{
				OnStartCommand();
			});
			Stop = new RelayCommand((object param) => CanExecuteStopCommand(param), delegate (object param)
			{
				OnStopCommand();
			});
			// The console view model is created first because LogSupportedDoHServers, at the end
			// of the constructor, writes through it.
			_consoleWindowVM = new ConsoleLogVM();
			_model = new DnsProtypeModel(this);
			_dnsBlockingVM = new DnsBlockingVM(this, _model);
			_model.NotifyBlock += _model_NotifyBlock;
			LogSupportedDoHServers();
		}

		private void _model_NotifyBlock(object? sender, string e)
		{
			_consoleWindowVM.ConsoleWriteLine(LogMessageType.Info, e);
		}

		public ConsoleLogVM ConsoleWindowVM => _consoleWindowVM;

		public DnsBlockingVM DnsBlockingVM => _dnsBlockingVM;

		public bool UseHTTPS
		{
			get
			{
				return _model.UseHttps;
			}
			set
			{
				// SetUseHttp is async, so this setter returns before the probe finishes, and until
				// then the getter still reports the model's old value.
				SetUseHttp(value);
			}
		}

		public bool SwitchLocal
		{
			get
			{
				return _switchLocal;
			}
			set
			{
				_switchLocal = value;
				// Writing to the registry on every change keeps the saved session in step with the
				// field.
				DnsPrototypeRegState.SwitchLocal = value;
				NotifyPropertyChanged();
			}
		}

		public string PrimaryDNS
		{
			get
			{
				return _primaryDNS;
			}
			set
			{
				_primaryDNS = value;
				DnsPrototypeRegState.PrimaryDNS = value;
				NotifyPropertyChanged();
			}
		}

		public string SecondaryDNS
		{
			get
			{
				return _secondaryDNS;
			}
			set
			{
				_secondaryDNS = value;
				DnsPrototypeRegState.SecondaryDNS = value;
				NotifyPropertyChanged();
			}
		}

		public bool IsRunning => _model?.IsRunning ?? false;

		public bool DNSNotRunning => !IsRunning;

		public ICommand Start { get; set; }

		public ICommand Stop { get; set; }

		private bool CanExecuteStartCommand(object param)
		{
			if (!Torvabex.DNS.Lib.DnsCore.Net.IPUtility.IsIP(PrimaryDNS) || !Torvabex.DNS.Lib.DnsCore.Net.IPUtility.IsIP(SecondaryDNS))
			{
				return false;
			}
			return !_model.IsRunning;
		}

		private bool CanExecuteStopCommand(object param)
		{
			return _model.IsRunning;
		}

		private void OnStartCommand()
		{
			try
			{
				// An exception from start is logged and one from stop is swallowed; either way the
				// success line and property notifications are skipped on failure.
				_consoleWindowVM.ConsoleWriteLine(LogMessageType.Info, "Starting DNS services...");
				_model.Start(PrimaryDNS, SecondaryDNS, SwitchLocal);
				// Both names are raised by hand because neither property has a setter that would
				// notify its bindings.
				NotifyPropertyChanged("IsRunning");
				NotifyPropertyChanged("DNSNotRunning");
				_consoleWindowVM.ConsoleWriteLine(LogMessageType.Success, "DNS services started");
			}
			catch (Exception ex)
			{
				LogMessage(this, LogMessageType.Error, "Failed to start DNS services: " + ex.Message, ex);
			}
		}

		private void OnStopCommand()
		{
			try
			{
				_consoleWindowVM.ConsoleWriteLine(LogMessageType.Info, "Stopping DNS services...");
				_model.Stop();
				NotifyPropertyChanged("IsRunning");
				NotifyPropertyChanged("DNSNotRunning");
				_consoleWindowVM.ConsoleWriteLine(LogMessageType.Success, "DNS services stopped");
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// With an exception, the message is wrapped as Exception caught: '...' and is followed by
		/// at most the first 200 characters of the exception text; a 500-character trace prints 200
		/// characters, while a 120-character one prints in full.
		/// </summary>
		public void LogMessage(object sender, LogMessageType messageLogType, string message, Exception? exception = null)
		{
			if (exception != null)
			{
				message = "Exception caught: '" + message + "'";
			}
			_consoleWindowVM.ConsoleWriteLine(messageLogType, message);
			if (exception != null)
			{
				string details = exception.ToString();
				_consoleWindowVM.ConsoleWriteLine(messageLogType, details.Substring(0, Math.Min(200, details.Length)));
			}
		}

		internal void ViewContentRendered()
		{
			// These names must match the property names in DnsPrototypeRegState, because IsSet
			// there is keyed by caller member name. Declining the prompt, or having nothing saved,
			// deletes every value under the settings key.
			if ((DnsPrototypeRegState.IsSet("PrimaryDNS") || DnsPrototypeRegState.IsSet("SecondaryDNS") || DnsPrototypeRegState.IsSet("SwitchLocal") || DnsPrototypeRegState.IsSet("UseHttps") || _dnsBlockingVM.CanRestore()) && MessageBox.Show("Do you want to restore values from previous session?", "Torvabex.DNS", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				Restore();
				_dnsBlockingVM.Restore();
			}
			else
			{
				DnsPrototypeRegState.DeleteAllKeys();
			}
		}

		/// <summary>
		/// caller receives the calling property's name, UseHTTPS when called from the setter, and
		/// that is the name raised when the flag changes.
		/// </summary>
		private async void SetUseHttp(bool value, [CallerMemberName] string caller = "")
		{
			if (value)
			{
				// The secondary server is probed only when the primary's result is neither
				// NotSupported nor Unknown. Either of those results, from either server, turns the
				// request into a disable and logs the list of known DoH servers.
				ProtocolSuppportedResult proto = await DnsProtypeModel.SupportsDoH(PrimaryDNS, "google.com");
				ProtocolSuppportedResult protocolSuppportedResult = proto;
				if (protocolSuppportedResult == ProtocolSuppportedResult.NotSupported)
				{
					LogMessage(this, LogMessageType.Error, "Cannot set Https. The Primary DNS server '" + PrimaryDNS + "' endpoint  does not support DNS over HTTPS");
					value = false;
				}
				else if (protocolSuppportedResult == ProtocolSuppportedResult.Unknown)
				{
					LogMessage(this, LogMessageType.Error, "Cannot set Https. The Primary DNS server '" + PrimaryDNS + "' endpoint cannot be validated to support DNS over HTTPS");
					value = false;
				}
				else
				{
					proto = await DnsProtypeModel.SupportsDoH(SecondaryDNS, "google.com");
					protocolSuppportedResult = proto;
					if (protocolSuppportedResult == ProtocolSuppportedResult.NotSupported)
					{
						LogMessage(this, LogMessageType.Error, "Cannot set Https. The Secondary DNS server '" + SecondaryDNS + "' does not support DNS over HTTPS");
						value = false;
					}
					else if (protocolSuppportedResult == ProtocolSuppportedResult.Unknown)
					{
						LogMessage(this, LogMessageType.Error, "Cannot set Https. The Secondary DNS server '" + SecondaryDNS + "' cannot be validated to support DNS over HTTPS");
						value = false;
					}
				}
				if (!value)
				{
					LogSupportedDoHServers();
				}
			}
			// Nothing is logged, stored or notified unless the resolved value differs from the
			// model's, so a refused enable while HTTPS is already off changes nothing.
			if (value != _model.UseHttps)
			{
				if (value)
				{
					LogMessage(this, LogMessageType.Success, "*** DNS over HTTPS is enabled ***");
				}
				else
				{
					LogMessage(this, LogMessageType.Success, "*** DNS over HTTPS has been disabled ***");
				}
				_model.UseHttps = value;
				DnsPrototypeRegState.UseHttps = value;
				NotifyPropertyChanged(caller);
			}
		}

		public void LogSupportedDoHServers()
		{
			string message = "\r\n***** This server supports DNS over HTTPS ******\r\n\r\nCloudflare - Primary: 1.1.1.1 Secondary: 1.0.0.1 \r\n\r\nGoogle - Primary: 8.8.8.8 Secondary: 8.8.4.4 \r\n\r\nQuad9 - Primary: 9.9.9.9 Secondary: 149.112.112.112 \r\n\r\n**************************************\r\n";
			LogMessage(this, LogMessageType.Info, message);
		}

		internal void Restore()
		{
			// Assigning through the properties writes each value back to the registry and notifies
			// the view. The addresses are set first so that setting UseHTTPS probes the restored
			// servers. Missing flags default to true, whereas the constructor starts SwitchLocal
			// as false.
			PrimaryDNS = (string.IsNullOrEmpty(DnsPrototypeRegState.PrimaryDNS) ? "149.112.112.254" : DnsPrototypeRegState.PrimaryDNS);
			SecondaryDNS = (string.IsNullOrEmpty(DnsPrototypeRegState.SecondaryDNS) ? "149.112.149.254" : DnsPrototypeRegState.SecondaryDNS);
			SwitchLocal = DnsPrototypeRegState.SwitchLocal ?? true;
			UseHTTPS = DnsPrototypeRegState.UseHttps ?? true;
		}
	}
}

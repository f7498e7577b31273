/*
 * Holds the editable list of browser extension IDs that the install utility registers for the
 * native messaging host, and backs the window's bindings. InitializeInstall can fill the list from
 * an existing manifest. The Add and Remove commands edit it through CurrentId and SelectedId, and
 * the Install command passes it to the SDK installer. The installer gets the agent's folder, read
 * from the registry. Install is enabled only while the list is non-empty.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;

namespace Elsavex.NativeHost.InstallUtility.VM;

internal class UtilityVM : ViewModelBase
{
    public UtilityVM()
    {
        ExtensionIds = [];
        // Add is always enabled; OnAddCommand itself ignores blank input.
        AddCommand = new RelayCommand(
            (param) =>
            {
                return true;
            },
            (param) => { OnAddCommand(); });

        RemoveCommand = new RelayCommand(
            (param) =>
            {
                return CanExecuteRemoveCommand(param);
            },
            (param) => { OnRemoveCommand(); });

        InstallCommand = new RelayCommand(
            (param) =>
            {
                return CanExecuteInstallCommand(param);
            },
            (param) => { OnInstallCommand(); });
    }

    public string _currentId;
    public string CurrentId
    {
        get => _currentId;
        set
        {
            if (_currentId != value)
            {
                _currentId = value;
                NotifyPropertyChanged();
            }
        }
    }

    public ICommand AddCommand { get; }

    public ICommand RemoveCommand { get; }

    public ICommand InstallCommand { get; }

    public string _selectedId;
    public string SelectedId
    {
        get => _selectedId;
        set
        {
            if (_selectedId != value)
            {
                _selectedId = value;
                NotifyPropertyChanged();
            }
        }
    }

    public ObservableCollection<string> ExtensionIds { get; set; }

    /// <summary>
    /// Does nothing if no manifest is found or it lists no origins.
    /// </summary>
    public void InitializeInstall()
    {
        try
        {
            var manifestModel = Elsavex.NativeMessaging.SDK.NativeMessagingHost.GetChromeManifest("elsavex.nativemessaginghost");
            if (manifestModel != null)
            {
                if (manifestModel.allowed_origins?.Count > 0)
                {
                    if (MessageBox.Show("The NativeMessageHost is already installed. Do you want to include the extension ID's from the current manifest?", "Manifest Found", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        // Declining leaves the list empty, so the user starts from scratch.
                        return;
                    }

                    foreach (string origin in manifestModel.allowed_origins)
                    {
                        var tokens = origin.Split("//");
                        ExtensionIds.Add(tokens[1].TrimEnd('/'));
                    }
                }
            }
        }
        catch
        {

        }


    }

    #region Install Command
    private void OnInstallCommand()
    {
        try
        {
            // Without this key there is no install folder to pass on, so the thrown exception goes
            // to the catch below and is shown as a message.
            var subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Elsavex\Agent\");
            if (subKey == null)
            {
                throw new Exception("Elsavex install could not be found. The registry key does not exist.");
            }

            // Turns the stored agent path into its folder, for example "C:\X\agent.exe" into
            // "C:\X", which is passed as the host location.
            string value = Path.GetDirectoryName(subKey.GetValue("AgentInstallPathName") as string);

            if (!Elsavex.NativeMessaging.SDK.NativeMessagingHost.Install(ExtensionIds.ToList(), "elsavex.nativemessaginghost", value))
            {
                MessageBox.Show("The install failed! Check the NativeMessageHost log file.", "Install failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show("The install has completed successfully.", "Install Completed", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // The exit prompt appears after both success and failure.
            if (MessageBox.Show("Do you want to exit?", "Install Completed", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Application.Current.Shutdown();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString());
        }
    }

    private bool CanExecuteInstallCommand(object param)
    {
        return ExtensionIds.Count > 0;
    }
    #endregion

    #region Remove Command
    private void OnRemoveCommand()
    {
        // Removes by value. Add rejects duplicates, so this removes the one matching entry.
        ExtensionIds.Remove(SelectedId);
    }

    private bool CanExecuteRemoveCommand(object param)
    {
        return !String.IsNullOrEmpty(SelectedId);
    }
    #endregion

    #region Add Command
    private void OnAddCommand()
    {
        // Whitespace-only input is ignored. The trimmed value is both checked for duplicates and
        // stored.
        if (string.IsNullOrEmpty(CurrentId?.Trim()))
            return;

        if (ExtensionIds.Contains(CurrentId.Trim()))
        {
            MessageBox.Show("That extension Id is already added to the install ID's");
            return;
        }

        ExtensionIds.Add(CurrentId.Trim());

        // Setting CurrentId raises PropertyChanged, which clears the bound input box for the next
        // ID.
        CurrentId = String.Empty;

    }
    #endregion
}

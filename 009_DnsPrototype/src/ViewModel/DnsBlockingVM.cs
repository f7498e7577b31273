/*
 * Backs the blocking panel. It edits where a block list comes from, loads that list from a local
 * file or a URL into the shared model, toggles blocking and adds single custom domains. Each
 * user-set value is written through to DnsPrototypeRegState as it changes. CanRestore and Restore
 * read those saved values back to rebuild the state. The model owns the loaded blocks and the
 * enabled flag, and this class mirrors them for binding.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace DnsPrototype.ViewModel
{
    internal class DnsBlockingVM : ViewModelBase
    {
        private DnsPrototypeVM _dnsPrototypeVM;
        Model.DnsProtypeModel _model;
        private string _blockSourceURL;
        private string _currentBlockSource;
        /// <summary>
        /// Marks that no list is loaded; the commands and the restore logic compare against this
        /// text as well as checking for empty.
        /// </summary>
        private const string _currentBlockSourceDefault = "not loaded";
        public DnsBlockingVM(DnsPrototypeVM dnsPrototypeVM, Model.DnsProtypeModel model) : base()
        {
            _dnsPrototypeVM = dnsPrototypeVM;
            _model = model;
            // Adding needs non-empty input text, reloading needs a source, and showing the current
            // source needs a real loaded path rather than the not-loaded marker.
            this.AddBlockedDomainCommand = new RelayCommand(param => { return !String.IsNullOrEmpty(BlockedDomainToAdd); }, param => { this.OnAddBlockedDomainCommand(param); });
            this.ReloadBlockSourceCommand = new RelayCommand(param => { return !String.IsNullOrEmpty(BlockSourceURL); }, param => { this.OnReloadBlockSourceCommand(param); });
            this.BrowseBlockFileCommand = new RelayCommand(param => { return true; }, param => { this.OnBrowseBlockFileCommand(param); });
            this.ShowCurrentBlockSourceCommand = new RelayCommand(param => { return !String.IsNullOrEmpty(CurrentBlockSource) && CurrentBlockSource != _currentBlockSourceDefault; }, param => { this.OnShowCurrentBlockSourceCommand(param); });
            // Convert.ToBoolean turns a null parameter into false and the strings "True" and
            // "False" into their values, so one command both enables and disables.
            this.EnableBlockedDomainsCommand = new RelayCommand(param => { return true; }, param => { this.EnableBlockedDomains(Convert.ToBoolean(param)); });
            this._blockSourceURL = "https://raw.githubusercontent.com/StevenBlack/hosts/master/hosts";
            this._currentBlockSource = _currentBlockSourceDefault;
        }

        public string BlockSourceURL
        {
            get => this._blockSourceURL;
            // Setting through the property also persists the value. The constructor writes the
            // fields directly, so the defaults are not saved.
            set
            {
                this._blockSourceURL = value;
                Model.DnsPrototypeRegState.BlockSourceURL = value;
                NotifyPropertyChanged("BlockSourceURL");
            }
        }
        public string CurrentBlockSource
        {
            get => this._currentBlockSource;
            set
            {
                this._currentBlockSource = value;
                Model.DnsPrototypeRegState.CurrentBlockSource = value;
                NotifyPropertyChanged("CurrentBlockSource");
            }
        }

        public string? BlockedDomainToAdd { get; set; }

        /// <summary>
        /// Read from the model on each get, so the view picks up additions when the
        /// CustomBlockedDomains change notification is raised.
        /// </summary>
        public List<string> CustomBlockedDomains { get => _model.GetCustomBlockedDomains(); }

        public bool BlockedDomainsEnabled
        {
            get => _model.BlocksEnabled;
            set
            {
                this.EnableBlockedDomains(value);
            }
        }

        public ICommand ReloadBlockSourceCommand { get; }
        public ICommand BrowseBlockFileCommand { get; }
        public ICommand ShowCurrentBlockSourceCommand { get; }
        public ICommand AddBlockedDomainCommand { get; }
        public ICommand EnableBlockedDomainsCommand { get; }

        private void OnReloadBlockSourceCommand(object param)
        {
            try
            {
                if (String.IsNullOrEmpty(this.BlockSourceURL))
                    return;

                Uri sourceURI = new Uri(this.BlockSourceURL);
                // A local path such as C:\lists\hosts parses as a file URI and is loaded from
                // disk; http or https addresses go to the model's URL loader.
                if (sourceURI.IsFile)
                {
                    if (!File.Exists(BlockSourceURL))
                    {
                        MessageBox.Show($"The file '{BlockSourceURL}' does not exist", "Torvabex.DNS Protoype", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    else
                        _model.LoadBlockFile(BlockSourceURL);
                }
                else
                    _model.LoadBlockFileFromURL(sourceURI);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Exception caught!!!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Also runs after a load exception, so the displayed source follows whatever the model
            // reports. The missing-file case returns earlier and leaves it unchanged.
            this.CurrentBlockSource = _model.CurrentBlockSource;
        }

        private void OnBrowseBlockFileCommand(object param)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // Picking a file only sets the source; loading it still needs the reload command.
            if (ofd.ShowDialog() == true)
                this.BlockSourceURL = ofd.FileName;
        }

        private void OnAddBlockedDomainCommand(object param)
        {
            _model.AddBlockedDomain(BlockedDomainToAdd);
            // Clearing the input and raising both notifications empties the text box and makes the
            // list rebind.
            this.BlockedDomainToAdd = null;
            NotifyPropertyChanged(nameof(BlockedDomainToAdd));
            NotifyPropertyChanged(nameof(CustomBlockedDomains));
        }

        private void EnableBlockedDomains(bool enable)
        {
            _model.BlocksEnabled = enable;
            Model.DnsPrototypeRegState.BlockedDomainsEnabled = enable;
            NotifyPropertyChanged(nameof(BlockedDomainsEnabled));
        }

        private void OnShowCurrentBlockSourceCommand(object obj)
        {
            if (String.IsNullOrEmpty(CurrentBlockSource) || CurrentBlockSource == _currentBlockSourceDefault)
                return;
            // Treats the current source as a file path and shows its contents in the external
            // editor.
            File.ReadAllText(this.CurrentBlockSource).ShowExternal();
        }

        public bool CanRestore()
        {
            // Restore is offered when any one of these exists: a loaded source, a saved URL or a
            // saved enabled flag.
            bool hasRestoreValue1 = (!String.IsNullOrEmpty(Model.DnsPrototypeRegState.CurrentBlockSource) && Model.DnsPrototypeRegState.CurrentBlockSource != _currentBlockSourceDefault);
            bool hasRestoreValue2 = Model.DnsPrototypeRegState.IsSet(nameof(BlockSourceURL));
            bool hasRestoreValue3 = Model.DnsPrototypeRegState.IsSet(nameof(BlockedDomainsEnabled));
            return hasRestoreValue1 || hasRestoreValue2 || hasRestoreValue3;
        }
        public void Restore()
        {
            // An empty saved URL falls back to the default list address, and an unset enabled flag
            // defaults to enabled.
            this.BlockSourceURL = String.IsNullOrEmpty(Model.DnsPrototypeRegState.BlockSourceURL) ? "https://raw.githubusercontent.com/StevenBlack/hosts/master/hosts" : Model.DnsPrototypeRegState.BlockSourceURL;
            this.EnableBlockedDomains(Model.DnsPrototypeRegState.BlockedDomainsEnabled ?? true);
            string currBlockSource = Model.DnsPrototypeRegState.CurrentBlockSource;
            if (!String.IsNullOrEmpty(currBlockSource) && currBlockSource != _currentBlockSourceDefault)
            {
                try
                {
                    // The saved source is loaded as a local file, and CurrentBlockSource is
                    // updated only after the load succeeds. On failure the error is shown and the
                    // not-loaded marker is restored.
                    _model.LoadBlockFile(currBlockSource);
                    this.CurrentBlockSource = currBlockSource;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                    this.CurrentBlockSource = _currentBlockSourceDefault;
                }
            }
        }

    }
}

/*
 * Wraps the "Current" subkey beneath the agent key. It reports which scans are running, the active
 * profile and the time of the last scheduled scan. The constructor opens the subkey and, if it
 * exists, builds three RegScanInfo children for the all, software and deceptor scans. Setting one
 * of those three scan flags writes the DWord and then mirrors the value into the matching child's
 * IsRunning. Dispose closes the subkey handle.
 */
using System;
using Microsoft.Win32;

namespace Agent.State.Registry
{
    public class MeltaTiaRegStatusState : Torvabex.Client.Common.RegState, IDisposable
    {
        private RegistryKey _key = null;

        public MeltaTiaRegStatusState(string subKeyName, RegistryKey parentKey)
        {
            // OpenSubKey returns null when "Current" does not exist; the children are then never
            // created.
            _key = parentKey.OpenSubKey(subKeyName);
            if (_key != null)
            {
                // The three children exist only when the subkey was opened; otherwise these
                // properties stay null.
                AllScansInfo = new RegScanInfo("AllScansInfo", _key, readOnly: true);
                SoftwareScanInfo = new RegScanInfo("SoftwareScanInfo", _key, readOnly: true);
                DeceptorScanInfo = new RegScanInfo("DeceptorScanInfo", _key, readOnly: true);
            }
        }

        public bool AnyScansActive
        {
            get { return (int)GetValue(_key, 0, "AnyScansActive") > 0; }
            set { SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "AnyScansActive"); }
        }

        public bool AllScansActive
        {
            get { return (int)GetValue(_key, 0, "AllScansActive") > 0; }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "AllScansActive");
                // The registry flag is written first and the child's IsRunning is set after,
                // keeping the two in step for this scan type.
                AllScansInfo.IsRunning = value;
            }
        }

        public bool SoftwareScanActive
        {
            get { return (int)GetValue(_key, 0, "SoftwareScanActive") > 0; }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "SoftwareScanActive");
                SoftwareScanInfo.IsRunning = value;
            }
        }

        public bool DeceptorScanActive
        {
            get { return (int)GetValue(_key, 0, "DeceptorScanActive") > 0; }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "DeceptorScanActive");
                DeceptorScanInfo.IsRunning = value;
            }
        }

        public bool HardwareScanActive
        {
            get { return (int)GetValue(_key, 0, "HardwareScanActive") > 0; }
            // Unlike the three scans above, this flag and the following three have no RegScanInfo
            // child to update.
            set {
                SetValue(_key,
                         Convert.ToInt32(value),
                         RegistryValueKind.DWord,
                         "HardwareScanActive");
            }
        }


        public bool SystemOptimizationScanActive
        {
            get { return (int)GetValue(_key, 0, "SystemOptimizationScanActive") > 0; }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "SystemOptimizationScanActive");
            }
        }

        public bool NetworkScanActive
        {
            get { return (int)GetValue(_key, 0, "NetworkScanActive") > 0; }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "NetworkScanActive");
            }
        }

        public bool PNPPScanActive
        {
            get { return (int)GetValue(_key, 0, "PNPPScanActive") > 0; }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "PNPPScanActive");
            }
        }

        public string ActiveProfile
        {
            get { return (string)GetValue(_key, string.Empty, "ActiveProfile"); }
            set { SetValue(_key, value, RegistryValueKind.String, "ActiveProfile"); }
        }

        /// <summary>
        /// Nullable date read and written through the inherited date helpers on this subkey.
        /// </summary>
        public DateTime? LastScheduledScanUtc
        {
            get { return GetDateTimeValue(_key, "LastScheduledScanUtc"); }
            set { SetDateTimeValue(_key, value, "LastScheduledScanUtc"); }
        }

        public RegScanInfo AllScansInfo { get; private set; }
        public RegScanInfo SoftwareScanInfo { get; private set; }
        public RegScanInfo DeceptorScanInfo { get; private set; }

        /// <summary>
        /// Makes repeated Dispose calls harmless, because the key is closed only on the first call.
        /// </summary>
        bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // There is no finalizer here, so the disposing argument is false only if a derived
                // class passes it.
                if (disposing)
                {
                    // dispose managed resources
                    _key?.Dispose();
                    // Clearing the field drops the reference to the closed handle; the three
                    // RegScanInfo children are not disposed here.
                    _key = null;
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
    }
}

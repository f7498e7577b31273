/*
 * Wraps the Current subkey of the agent key, which holds four scan flags stored as numbers plus
 * three scan-info children, each on its own subkey. The constructor creates or opens the subkey
 * and then builds the children on it. GetSnapshot copies the flags and the children into a
 * detached ElsavexStatusStateSnapshot.
 */
using Agent.State.Registry.Snapshots;
using Torvabex.Client.Common;
using Microsoft.Win32;
using System;

namespace Agent.State.Registry
{
    public class ElsavexAgentRegStatusState : RegState
    {
        /// <summary>
        /// Held for the object's lifetime; every flag reads and writes this subkey.
        /// </summary>
        RegistryKey _key;

        public ElsavexAgentRegStatusState(String subKeyName, RegistryKey parentKey)
        {
            // CreateSubKey opens the subkey, creating it if needed, so the scan-info children
            // built next have a parent key to work on.
            _key = parentKey.CreateSubKey(subKeyName);

            FileCleanUpScanInfo = new RegScanInfo("FileCleanUpScanInfo", _key);

            SoftwareScanInfo = new RegScanInfo("SoftwareScanInfo", _key);

            DeceptorScanInfo = new RegScanInfo("DeceptorScanInfo", _key);
        }

        /// <summary>
        /// Reads each flag and each child in turn, so the values can come from different moments if
        /// another writer runs at the same time.
        /// </summary>
        public ElsavexStatusStateSnapshot GetSnapshot()
        {
            return new ElsavexStatusStateSnapshot
            {
                AnyScansActive = AnyScansActive,
                SoftwareScanActive = SoftwareScanActive,
                DeceptorScanActive = DeceptorScanActive,
                FileCleanUpScanActive = FileCleanUpScanActive,
                DeceptorScanInfo = DeceptorScanInfo.GetSnapshot(),
                FileCleanUpScanInfo = FileCleanUpScanInfo.GetSnapshot(),
                SoftwareScanInfo = SoftwareScanInfo.GetSnapshot()
            };
        }

        /// <summary>
        /// Any positive stored number reads as true; the setter writes 1 or 0.
        /// </summary>
        public bool FileCleanUpScanActive
        {
            get
            {
                return (int)GetValue(_key, 0, nameof(FileCleanUpScanActive)) > 0;
            }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, nameof(FileCleanUpScanActive));
            }
        }

        public bool SoftwareScanActive
        {
            get
            {
                return (int)GetValue(_key, 0, nameof(SoftwareScanActive)) > 0;
            }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, nameof(SoftwareScanActive));
            }
        }

        public bool DeceptorScanActive
        {
            get
            {
                return (int)GetValue(_key, 0, nameof(DeceptorScanActive)) > 0;
            }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, nameof(DeceptorScanActive));
            }
        }

        /// <summary>
        /// A stored flag of its own, not derived from the three flags above. It can disagree with
        /// them unless every writer updates it as well.
        /// </summary>
        public bool AnyScansActive
        {
            get
            {
                return (int)GetValue(_key, 0, nameof(AnyScansActive)) > 0;
            }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, nameof(AnyScansActive));
            }
        }

        public RegScanInfo SoftwareScanInfo { get; private set; }

        public RegScanInfo DeceptorScanInfo { get; private set; }

        public RegScanInfo FileCleanUpScanInfo { get; private set; }


    }

}

namespace Agent.State.Registry.Snapshots
{
    /// <summary>
    /// Detached copy with no key behind it; setting its properties changes nothing in the registry.
    /// </summary>
    public class ElsavexStatusStateSnapshot
    {
        public bool FileCleanUpScanActive { get; set; }

        public bool SoftwareScanActive { get; set; }

        public bool DeceptorScanActive { get; set; }

        public bool AnyScansActive { get; set; }

        public ScanInfoSnapshot SoftwareScanInfo { get; set; }

        public ScanInfoSnapshot DeceptorScanInfo { get; set; }

        public ScanInfoSnapshot FileCleanUpScanInfo { get; set; }

    }

}

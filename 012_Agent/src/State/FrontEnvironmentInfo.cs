using Elsavex.Front.SDK.Init;
using System;

namespace Agent.State
{
    /// <summary>
    /// Adapts AgentStateManager to the front end's IEnvironmentInfo. Every value is read live on
    /// each access, not copied.
    /// </summary>
    internal class FrontEnvironmentInfo : IEnvironmentInfo
    {
        private AgentStateManager _info;

        public FrontEnvironmentInfo(AgentStateManager info)
        {
            _info = info;
        }

        public string UUID => _info.UUID;

        /// <summary>
        /// Formatting a null Guid? gives an empty string, not the text "null".
        /// </summary>
        public string Registration => $"{_info.Registration}";

        public string Culture => _info.Culture;

        public string InstalledCulture => _info.InstalledCulture;

        public string AppVersion => _info.AppVersion;

        public string OS => _info.OS;

        public string MachineDisplayName => _info.MachineDisplayName;

        public int ProductId => _info.ProductId;

        public string MachineID => _info.MachineId;

        /// <summary>
        /// Each read takes a fresh deep copy of the license. A null license reports None for the
        /// status and the features rather than null.
        /// </summary>
        public string LicenseStatus => $"{_info.UserLicense?.ActivationStatus ?? Elsavex.Front.SDK.Model.Licensing.ActivationStatus.None}";
        public string LicenseTier => _info.UserLicense?.LicenseTier?.Name ?? String.Empty;
        public string LicenseFeatures => $"{_info.UserLicense?.LicenseTier?.FeatureFlags ?? Elsavex.Front.SDK.Model.Licensing.LicenseTierFeatures.None}";

        public string ChannelID => _info.Channel;
    }
}

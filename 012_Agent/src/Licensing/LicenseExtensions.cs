using Elsavex.Front.SDK.Model.Licensing;

namespace Agent.Licensing
{
    /// <summary>
    /// Extensions methods of user license
    /// </summary>
    public static class LicenseExtensions
    {
        /// <summary>
        /// Returns the license is valid and contains the specified feature
        /// </summary>
        public static bool IsFeatureLicensed(this UserLicense license, Elsavex.Front.SDK.Model.Licensing.LicenseTierFeatures features)
        {
            if (license.IsValid)
            {
                // True if any requested flag is set, not only when all of them are. A null tier
                // gives a null result, which compares as false.
                return (license.LicenseTier?.FeatureFlags & features) > 0;
            }

            return false;
        }
    }
}

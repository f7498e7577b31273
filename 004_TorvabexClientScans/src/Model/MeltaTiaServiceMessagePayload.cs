/*
 * Plain data carrier for license state (validity, plus expiration and dunning expiration in UTC),
 * a debug flag and a run-state string.
 */
using System;

namespace Torvabex.Client.Scans.Model
{
    public class MeltaTiaServiceMessagePayload
    {
        public bool     IsLicenseValid              {get; set;}
        public DateTime LicenseExpirationUTC        {get; set;}
        public DateTime LicenseDunningExpirationUTC {get; set;}
        public bool     IsDebug                     {get; set;}
        public string   EnvironmentRunState         {get; set;}
    }
}

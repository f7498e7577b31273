/*
 * Location and network provider details for one IP address, with a nested coordinate record and an
 * optional provider logo held as a resource file.
 */
using Torvabex.Client.Scans.Model.Software;
using System;

namespace Torvabex.Client.Scans.Model
{
    public class GeoData
    {
        public GeoLocation LocationInfo { get; set; }
        public string StateProvince { get; set; }
        public string PostalCode { get; set; }
        public string StateProvinceIsoCode { get; set; }
        public string City { get; set; }
        public string Continent { get; set; }
        public string Country { get; set; }
        public string CountryIsoCode { get; set; }
        public string RegisteredCountry { get; set; }
        public string RegisteredCountryIsoCode { get; set; }
        public string RepresentedCountry { get; set; }
        public string RepresentedCountryIsoCode { get; set; }
        public long asn_Number { get; set; }
        public string asn_Network { get; set; }
        public string IspName { get; set; }
        public string IspOrganization { get; set; }
        public string IP { get; set; }
        public ResourceFile IspLogo { set; get; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares the same LocationInfo and
        /// IspLogo objects with the source. Changing a field on either nested object shows through
        /// both copies, while strings and numbers are independent.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public class GeoLocation
        {
            public int AccuracyRadiusKM { get; set; }
            public double Latitude { get; set; }
            public double Longtitude { get; set; }
            public int MetroCode { get; set; }
            public string TimeZone { get; set; }
        }
    }

}

/*
 * One deceptor entry: identity and status strings, violation lists, and optional lists of sources,
 * samples and additional files. Each instance carries a DeceptorId that is a fresh GUID string
 * unless a value is assigned. If the stored value is null or empty, the getter generates a new
 * one. DeceptorSourceName exposes the enum name of DeceptorSource.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Torvabex.Client.Cloud.DeceptorSettings
{
    [Serializable]
    public class DsoDeceptor
    {
        private string _deceptorId = System.Guid.NewGuid().ToString();

        /// <summary>
        /// Only the two violation lists are created; Sources, Samples and AdditionalFiles stay null
        /// until assigned.
        /// </summary>
        public DsoDeceptor() 
        { 
            this.DeceptorId = System.Guid.NewGuid().ToString();
            this.AppEsteemViolations = new List<string>();
            this.AppEsteemNonDeceptorViolations = new List<string>();
        }

        public List<string> AppEsteemViolations { get; set; }

        public List<string> AppEsteemNonDeceptorViolations { get; set; }

        
        public List<DsoSource> Sources { get; set; }

        public List<DsoSample> Samples { get; set; }

        public List<DsoAdditionalFile> AdditionalFiles { get; set; }

        public DsoDeceptorSource DeceptorSource { get; set; }

        public string DeceptorSourceName
        {
            get
            {
                // Read-only text form of the enum; for example, DsoDeceptorSource.Local gives
                // "Local".
                return this.DeceptorSource.ToString();
            }
        }

        public string DeceptorId
        {
            get
            {
                // Setting DeceptorId to null or "" is not kept: the next read stores and returns a
                // new GUID, and later reads return that same value.
                if (string.IsNullOrEmpty(this._deceptorId))
                {
                    this._deceptorId = System.Guid.NewGuid().ToString();
                }

                return this._deceptorId;
            }
            set
            {
                this._deceptorId = value;
            }
        }

        public string Guid { get; set; }
        public string AppID { get; set; }

        public string DateAdded { get; set; }

        public string DeceptorType { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
        public string Version { get; set; }

        public string SigName { get; set; }

        public string LastKnownStatus { get; set; }
        public string LastKnownDate { get; set; }
        public string Type { get; set; }
        public string Category { get; set; }
        public string TargetOS { get; set; }
        public string TargetBrowser { get; set; }
        public string TargetCustomer { get; set; }
        public string AgeAppropriate { get; set; }
        public string FirstResolvedVersion { get; set; }
        public string Resolved { get; set; }
        public string FirstResolvedDate { get; set; }
    }
}

/*
 * Settings for deceptor detection, holding the deceptor list both as JSON text and as parsed
 * DsoDeceptor objects, plus a violation dictionary, a hash string and an update time. Assigning
 * DeceptorsJSON re-parses Deceptors, and DeepCopy round-trips the object through Newtonsoft JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Torvabex.Client.Cloud.DeceptorSettings
{
    public class DeceptorDetectorSettings
    {
        private string _deceptorsJSON = string.Empty;

        private List<DsoDeceptor> _dsoDeceptors = new List<DsoDeceptor>();

        public DeceptorDetectorSettings()
        {
            this.AppEsteemViolations = new Dictionary<string, string>();
        }

        /// <summary>
        /// The copy holds only what the serializer writes, which is the public properties; the
        /// parsed list is rebuilt when DeceptorsJSON is set on the copy.
        /// </summary>
        public DeceptorDetectorSettings DeepCopy()
        {
            string json = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<DeceptorDetectorSettings>(json);
        }

        public string UrlSource { get; set; }
        public DateTime LastAppEsteemUpdate { get; set; }

        public string AppEsteemDataMD5 { get; set; }
        public Dictionary<string, string> AppEsteemViolations { get; set; }

        public virtual string DeceptorsJSON 
        { 
            get
            {
                return this._deceptorsJSON;
            }

            set
            {
                this._deceptorsJSON = value;
                this.UpdateDeceptors();
            }
        }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<DsoDeceptor> Deceptors
        {
            get
            {
                return this._dsoDeceptors;
            }
        }

        private void UpdateDeceptors()
        {
            // A null or empty string leaves the previously parsed list in place instead of
            // clearing it.
            if (!string.IsNullOrEmpty(this._deceptorsJSON))
            {
                this._dsoDeceptors = JsonConvert.DeserializeObject<List<DsoDeceptor>>(this._deceptorsJSON);
            }
        }
    }
}

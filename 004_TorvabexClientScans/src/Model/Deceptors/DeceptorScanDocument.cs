/*
 * Data holder for one deceptor scan result: a typed summary, flagged targets, flagged browser
 * extensions and a violations map, plus fields that identify the reporting machine and app.
 * DocumentType has no setter and returns the same string for every instance.
 */
using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.Deceptors;
using System.Collections.Generic;

namespace Torvabex.Client.Scans.Model.Deceptors
{
    public class DeceptorScanDocument
    {
        public ScanSummary<DeceptorScanInfo> ScanSummary { get; set; }

        public List<DeceptorTarget> Deceptors { get; set; }

        public List<DeceptorExtensionScanItem> BrowserExtensions { get; set; }
        public Dictionary<string,string> AppEsteemViolations { get; set; }  // name, source

        #region Document Boilerplate

        public string RegistrationKey { get; set; }

        public string UUID { get; set; }

        public string DHQCulture { get; set; }

        public string AppVersion { get; set; }

        public string IP { get; set; }

        public string Reason { get; set; }

        public string DocumentType => "DeceptorScan";

        #endregion Document Boilerplate

    }
}

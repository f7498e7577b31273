using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using Torvabex.Client.Scans.Model.Deceptors;
using System;
using System.Collections.Generic;

namespace Torvabex.Client.Scans.Deceptors
{
    /// <summary>
    /// Class for storing highest level scan results.
    /// </summary>
    /// 
    public class DeceptorScanResults
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public DeceptorScanResults()
        {
            // DateTime.MinValue marks a scan date that has not been set.
            ScanDate = DateTime.MinValue;
            Deceptors = new List<DeceptorTarget>();
        }

        public DeceptorScanResults(string scanTypeName, DateTime scanTime)
        {
            ScanType = scanTypeName;
            ScanDate = scanTime;
            Deceptors = new List<DeceptorTarget>();
        }

        public string ScanType { get; set; }

        public DateTime ScanDate { get; set; }

        public List<DeceptorTarget> Deceptors { get; set; }

        public string AppEsteemSource { get; internal set; }
    }

    /// <summary>
    /// Class for storing scan results and maintaining consolidated dictionaries and lists
    /// </summary>
    /// 
    [Serializable]
    public class DeceptorScan
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public DeceptorScan()
        {
            Scans = new Dictionary<string, DeceptorScanResults>();
            TargetsByMD5 = new Dictionary<string, List<DeceptorTarget>>();
            DeceptorTargets = new List<DeceptorTarget>();
            ScanDate = DateTime.MinValue;
        }

        public int NumberScanResults
        {
            get { return Scans?.Count ?? 0; }
        }

        public DateTime ScanDate { get; set; }

        public List<DeceptorTarget> DeceptorTargets { get; set; }    // Consolidated list of all DeceptorTargets

        public Dictionary<string, List<DeceptorTarget>> TargetsByMD5 { get; set; }  // Deceptor targets grouped by their md5

        public List<DeceptorExtensionScanItem> BrowserExtensions { get; set; }

        /// <summary>
        /// Dictionary to be populated with DeceptorScanResults from the sub folders such as Meta Files, Cache Files, etc.
        /// </summary>
        public Dictionary<string, DeceptorScanResults> Scans { get; set; }

        public void AddScanResults(string scanName, DeceptorScanResults results)
        {
            // Results added under an existing scan name replace the earlier ones instead of
            // merging with them.
            if (Scans.ContainsKey(scanName))
            {
                Scans.Remove(scanName);
            }
            Scans.Add(scanName, results);
            // The consolidated list and the MD5 index are rebuilt from every stored scan, so
            // targets added only through AddDeceptorTarget are dropped here.
            Consolidate();
            // Only the first scan added sets ScanDate; later scans keep it until Clear resets it
            // to MinValue.
            if (ScanDate == DateTime.MinValue)
            {
                ScanDate = results.ScanDate;
            }
        }

        public bool IsDeceptorMD5(string md5)
        {
            // This is an exact key lookup, and keys are stored in lower case by Consolidate, so
            // pass a lower-case hash.
            return TargetsByMD5.ContainsKey(md5);
        }

        // Create consolidate lists and dictionaries
        private void Consolidate()
        {
            DeceptorTargets.Clear();
            TargetsByMD5.Clear();

            foreach (DeceptorScanResults item in Scans.Values)
            {
                DeceptorTargets.AddRange(item.Deceptors);
                item.Deceptors?.ForEach(d =>
                {
                    // This throws when a target has a null LocalMD5.
                    string key = d.LocalMD5.ToLower();
                    if (!TargetsByMD5.TryGetValue(key, out var list))
                    {
                        list = new List<DeceptorTarget>();
                        TargetsByMD5.Add(key, list);
                    }
                    // The same target object is listed once per hash even when it appears in
                    // several scans; DeceptorTargets itself may still hold it more than once.
                    if (!list.Contains(d))
                    {
                        list.Add(d);
                    }
                });
            }
        }

        // Clear out all lists and dictionaries
        public void Clear()
        {
            Scans.Clear();
            DeceptorTargets.Clear();
            TargetsByMD5.Clear();
            ScanDate = DateTime.MinValue;
        }

        //  GetMD5Hashes() - Return a list of all md5 hashed strings.
        public List<string> GetMD5Hashes()
        {
            return new List<string>(TargetsByMD5.Keys);
        }

        // 
        // Add a deceptor target object to our consolidated lists
        //
        public bool AddDeceptorTarget(DeceptorTarget dt)
        {
            List<DeceptorTarget> list = null;
            // The key is used exactly as given, unlike Consolidate, which lowers it, so callers
            // should pass a lower-case MD5.
            if (TargetsByMD5.TryGetValue(dt.LocalMD5, out list))
            {
                // The same file path under the same hash is rejected, case-insensitively, and the
                // method returns false.
                if (list.Find(t => t.LocalFilePathName.ToLower() == dt.LocalFilePathName.ToLower()) != null)
                {
                    return false;
                }
            }
            else
            {
                list = new List<DeceptorTarget>();
                TargetsByMD5.Add(dt.LocalMD5, list);
            }

            list.Add(dt);
            DeceptorTargets.Add(dt);
            return true;
        }

        //
        // Return a list of all deceptor targets by a given MD5 hashed string.
        //
        public List<DeceptorTarget> FindDeceptorTargets(string md5)
        {
            if (string.IsNullOrEmpty(md5)) { throw new ArgumentNullException("DeceptorScan::FindDeceptorTargets() - md5 is required."); }
            if (TargetsByMD5.TryGetValue(md5.ToLower(), out List<DeceptorTarget> targets))
            {
                // This returns the live list, so changes made by the caller affect the index.
                return targets;
            }
            return new List<DeceptorTarget>();
        }

        //
        // Return an item with a given md5 string if it exists, and a given FilePathName
        //
        public DeceptorTarget FindDeceptorTarget(string md5, string localFilePathName)
        {
            if (string.IsNullOrEmpty(md5) || string.IsNullOrEmpty(localFilePathName)) { return null; }
            md5 = md5.ToLower();
            localFilePathName = localFilePathName.ToLower();

            if (TargetsByMD5.TryGetValue(md5, out List<DeceptorTarget> targets))
            {
                return targets.Find(t => t.LocalFilePathName.ToLower() == localFilePathName);
            }
            return null;
        }

        //
        // Return an item with a given FilePathName
        //
        public DeceptorTarget FindDeceptorTarget(string localFilePathName)
        {
            if (string.IsNullOrEmpty(localFilePathName)) { return null; }
            localFilePathName = localFilePathName.ToLower();
            return DeceptorTargets?.Find(t => t.LocalFilePathName.ToLower() == localFilePathName);
        }
        
    }

    /// <summary>
    /// Class for storing scan information about the deceptor scan.
    /// </summary>
    public class DeceptorScanInfo : ScanInfo
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public DeceptorScanInfo() : base (Helpers.ScanReason.Undefined, DateTime.Now, DateTime.Now)
        {
            // -1 means not yet counted and sets it apart from a real count of zero.
            FoundDeceptors = -1;
            NumberSoftwareDeceptors = -1;
            NumberExtensionDeceptors = -1;
            TotalDeceptorCount = -1;
        }

        public string ScanTypeName { get; set; }

        public int FoundDeceptors { get; set; }

        public int NumberSoftwareDeceptors { get; set; }

        public int NumberExtensionDeceptors { get; set; }

        public int TotalDeceptorCount { get; set; }

        public string AppEsteemSource { get; set; }
    }
}

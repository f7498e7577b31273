/*
 * Keeps an in-memory index of deceptor entries from server-supplied settings plus locally added
 * entries, and answers lookups for a scanned file. SetDeceptorSettings stores the settings and
 * rebuilds two dictionaries keyed by lowercase MD5 and lowercase certificate thumbprint.
 * AddLocalDsoDeceptor and ClearLocalDsoDeceptors add or remove local entries in those same
 * dictionaries, and local entries are mapped again whenever the settings are replaced.
 * FindDeceptors first tries an exact MD5 match and, only when that finds nothing and extended
 * matching is on, falls back to a thumbprint plus file-name match. The public members that read or
 * change the dictionaries or the local list do so under one lock, and the private helpers rely on
 * their callers holding it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.IO;
using Torvabex.Client.Common;
using Torvabex.Client.Cloud;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Scans.Model.Deceptors;

namespace Torvabex.Client.Scans.Deceptors
{
    /// <summary>
    /// A class that holds and retrieves deceptor related data stored locally and sent throuhg GetDeceptorSettings() from
    /// the server.
    /// </summary>
    public partial class DeceptorData
    {
        /// <summary>
        /// Single monitor guarding both maps, the local list, the extended-match flag and the
        /// settings reference; helpers lock it again while a caller already holds it, which C# lock
        /// allows because Monitor is reentrant.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Lowercase certificate thumbprint to the deceptors that have a sample or additional file
        /// signed with it, each DeceptorId at most once per key; only the extended fallback match
        /// reads it.
        /// </summary>
        private Dictionary<string, List<DsoDeceptor>> _mapDeceptorsByCert = new();
        /// <summary>
        /// Lowercase MD5 to the deceptors that have a sample or additional file with that hash, one
        /// entry per DeceptorId; a key is removed once unmapping leaves its list empty.
        /// </summary>
        private Dictionary<string, List<DsoDeceptor>> _mapDeceptorsByMD5 = new();
        /// <summary>
        /// Locally created entries, kept when settings are replaced and mapped into both
        /// dictionaries after the server entries.
        /// </summary>
        private List<DsoDeceptor> _localDeceptors = new();
        private bool _useExtendedMatch;
        /// <summary>
        /// Copied from the settings on each SetDeceptorSettings call and null before the first one.
        /// </summary>
        public string AppEsteemMD5 { get; private set; }
        /// <summary>
        /// Null until SetDeceptorSettings runs; HasDeceptorSettings and the violation getters test
        /// it.
        /// </summary>
        DeceptorDetectorSettings _deceptorSettings;

        public bool UseExtendedMatch { get { return _useExtendedMatch; } }
        //
        // SetDeceptorSettings() - Call once with the result from the Cloud call DeceptorService->GetDeceptorSettings()
        //
        public void SetDeceptorSettings(DeceptorDetectorSettings deceptorSettings, List<DsoDeceptor> localDeceptors, bool useExtendedMatch = true)
        {
            // Rejected before taking the lock, so a null argument leaves all existing state
            // unchanged.
            if (deceptorSettings == null)
            {
                throw new ArgumentNullException("DeceptorData::SetDeceptorSettings() - the argument 'deceptorSettings' is required and cannot be null");
            }

            lock (_lock)
            {
                _useExtendedMatch = useExtendedMatch;
                _deceptorSettings = deceptorSettings;
                AppEsteemMD5 = _deceptorSettings.AppEsteemDataMD5;

                // If we have existing local deceptors that are mapped and added into DeceptorSettings, unmap
                // them first before updating with DeceptorSettings and of the new local deceptors
                _localDeceptors.ForEach(d =>
                {
                    UnMapDeceptor(d);
                });
                // The local list is replaced, not merged, so a null localDeceptors argument also
                // drops entries added earlier through AddLocalDsoDeceptor.
                _localDeceptors.Clear();

                if (localDeceptors != null)
                {
                    _localDeceptors.AddRange(localDeceptors);
                }

                // Clears both maps and rebuilds them from the server entries, then from the new
                // local list.
                UpdateDeceptorMappings(_deceptorSettings.Deceptors);
            }
        }

        //
        // SetExtendedMatch()
        //
        public void SetExtendedMatch(bool useExtendedMatch)
        {
            lock (_lock)
            {
                _useExtendedMatch = useExtendedMatch; // Turns on/off certificate fallback matching.
            }
        }

        //
        //  AddLocalDsoDeceptor() - Add a locally scanned file as a DsoDeceptor for all mulitline scans
        //                          done within the same scanning session (even after deceptor settings replaced)
        //
        public DsoDeceptor AddLocalDsoDeceptor(string filePathName, string tag)
        {
            // Checked first because CreateLocalDeceptor reads the file's certificate and computes
            // its MD5.
            if (!File.Exists(filePathName))
            {
                throw new Exception("The file '" + filePathName + "' does not exist!");
            }

            // Built outside the lock; only the list append and the mapping below need it.
            DsoDeceptor dsoDeceptor = CreateLocalDeceptor(filePathName, tag, this);
            lock (_lock)
            {
                // Entries are not deduplicated by path: adding the same file twice stores two
                // entries, each with its own new Guid.
                _localDeceptors.Add(dsoDeceptor);

                // Once mapped, the entry is found by its MD5 at once, and by thumbprint too if the
                // file is signed.
                MapDeceptor(dsoDeceptor);                 // Add mapping back into AppEsteemSettings
            }
            return dsoDeceptor;
        }

        public void ClearLocalDsoDeceptors()
        {
            lock (_lock)
            {
                // If we have existing local deceptors that are mapped and added into DeceptorSettings, unmap
                // them first before updating with DeceptorSettings and of the new local deceptors
                _localDeceptors.ForEach(d =>
                {
                    // Removes this entry's DeceptorId from every key its files contributed to and
                    // drops keys left empty; other deceptors under the same keys stay.
                    UnMapDeceptor(d);
                });
                _localDeceptors.Clear();
            }
        }

        //
        // GetAppEsteemViolations() - Return a reference for all appesteem violation codes and their descriptions
        //
        public Dictionary<string, string> GetAppEsteemViolations()
        {
            // Returns null before SetDeceptorSettings has been called.
            return _deceptorSettings?.AppEsteemViolations.DeepCopy();
        }

        // 
        // GetAppEsteemViolationDescription() - Return the text description for an appesteem violation code
        //
        public string GetAppEsteemViolationDescription(string code)
        {
            string description = string.Empty;
            // With no settings the result stays the empty string, but a code that is not found
            // makes TryGetValue set description to its default, so the method then returns null.
            _deceptorSettings?.AppEsteemViolations.TryGetValue(code, out description);
            return description;
        }

        //
        // HasDeceptorSettings() - Return true if deceptor settings have been set
        //
        public bool HasDeceptorSettings()
        {
            return _deceptorSettings != null;
        }

        //
        //  GetDeceptorSettings() - returns a copy of the deceptor settings collection stored in the data store
        //
        public DeceptorDetectorSettings GetDeceptorSettings()
        {
            lock (_lock)
            {
                // Taken under the lock so it cannot overlap a concurrent SetDeceptorSettings.
                return _deceptorSettings?.DeepCopy();
            }
        }

        //
        // GetMD5Hashes() - Return a list of all md5 hashed strings.
        //                                   
        public List<string> GetMD5Hashes()
        {
            lock (_lock)
            {
                // A snapshot of the current keys, all lowercase, so later mapping changes do not
                // alter the returned list.
                return new List<string>(_mapDeceptorsByMD5.Keys);
            }
        }

        //
        // FindDeceptors(DeceptorTargetInfo) - entry point for DecpetorDetector to call and find relevant deceptors that match a md5 and file path and matched
        // it as an additional step compared previous verisons that only matched md5's from meta files.
        //
        public bool FindDeceptors(DeceptorTargetInfo info, List<DsoDeceptor> results)
        {
            bool foundDeceptors = false;
            lock (_lock)
            {
                // The MD5 lookup runs first and clears results, so the fallback below starts from
                // an empty list.
                foundDeceptors = FindDeceptorsMD5(info.LocalMD5, results);
                if (!foundDeceptors)
                {
                    // The thumbprint and file-name match runs only when the MD5 lookup found
                    // nothing, so an MD5 hit is never combined with thumbprint matches.
                    if (_useExtendedMatch)
                    {
                        foundDeceptors = MatchDeceptors(info.LocalFileName, info.LocalThumbprint, results);
                    }
                }
            }
            return foundDeceptors;
        }

        //
        // FindDeceptorsMD5() - This implmentation will look for DsoDeceptors to only match an md5 string
        //
        private bool FindDeceptorsMD5(string md5, List<DsoDeceptor> results)
        {
            // Preconditions: md5 must be non-empty and results non-null; FindDeceptors passes
            // info.LocalMD5 straight in, so a target without an MD5 raises here.
            if (string.IsNullOrEmpty(md5) || results == null)
            {
                throw new ArgumentException("DeceptorData::FindDeceptorsMD5() - One or more required parameters are missing.");
            }
            // Lowercased to match the keys, which MapDeceptor also stores lowercase.
            md5 = md5.ToLower();
            results.Clear();
            List<DsoDeceptor> deceptors = null;
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(md5) && _mapDeceptorsByMD5.TryGetValue(md5, out deceptors))
                {
                    // All mapped DsoDeceptors were explicitly configured by AppEsteem as deceptors but some of the legacy ones were
                    // marked as Windows, Mac and Android OS. We will respect this by using linq to retrieve DsoDeceptors that are not MacOS or Android
                    var filteredList = deceptors.Where(dec => dec.TargetOS?.ToLower().Contains("windows") ?? true);

                    if (filteredList.Count() > 0)
                    {
                        // Return a copy
                        results.AddRange(filteredList.DeepCopy());
                    }
                }
            }
            // True only when at least one mapped entry passed the OS filter.
            return results.Count > 0;
        }

        //
        // MatchDeceptors() - This implementation is intended to match multiple factors such as certificate thumbprint,
        //                    file name, directory path and file hash.
        //
        private bool MatchDeceptors(string localFileName, string thumbprint, List<DsoDeceptor> results)
        {
            // Returns false without touching results when the thumbprint or file name is missing,
            // so FindDeceptors then reports no match.
            if (string.IsNullOrEmpty(thumbprint) ||
                string.IsNullOrEmpty(localFileName) ||
                results == null)
            {
                return false;
            }
            thumbprint = thumbprint.ToLower();
            
            List<DsoDeceptor> deceptors = null;
            lock (_lock)
            {
                // The thumbprint only selects candidates; a candidate is kept only if one of its
                // sample or additional-file names also matches the local name.
                if (_mapDeceptorsByCert.TryGetValue(thumbprint, out deceptors))
                {
                    foreach (DsoDeceptor deceptor in deceptors)
                    {
                        // Sample names are tried first and additional files only when no sample
                        // name matches; either branch adds the deceptor once. Example: thumbprint
                        // hit, sample "tool.exe", local "tool (1).exe" gives a match.
                        if (deceptor?.Samples?.FindAll(s => MatchDeceptorFileName(s.FileName, localFileName))?.Count > 0) // Match the file name with local and previous file names
                        {
                            // Skips a deceptor whose DeceptorId is already in results.
                            if (results.Find(d => d.DeceptorId == deceptor.DeceptorId) == null)
                            {
                                results.Add(deceptor);
                            }
                        }
                        else if (deceptor?.AdditionalFiles?.FindAll(s => MatchDeceptorFileName(s.FileName, localFileName))?.Count > 0) // Match the file name with local and previous adding files
                        {
                            if (results.Find(d => d.DeceptorId == deceptor.DeceptorId) == null)
                            {
                                results.Add(deceptor);
                            }
                        }
                    }
                }
            }
            return results.Count > 0;
        }

        //
        // Helper method to setup all deceptors for searching by md5 strings or thumbprints
        //
        private void UpdateDeceptorMappings(List<DsoDeceptor> deceptors)
        {
            lock (_lock)
            {
                // Both maps are emptied first so nothing from earlier settings survives; with a
                // null list the method returns before the local loop, leaving the maps empty,
                // local entries included.
                _mapDeceptorsByCert.Clear();
                _mapDeceptorsByMD5.Clear();
                if (deceptors == null)
                {
                    return;
                }

                foreach (DsoDeceptor dec in deceptors)
                {
                    try
                    {
                        // A deceptor that throws while being mapped is skipped, but any keys it
                        // added before the throw stay in the maps.
                        MapDeceptor(dec);
                    }
                    catch { } // goto next 
                }

                // Local entries are mapped last, so in a key shared with server entries they
                // follow those entries in the list.
                _localDeceptors?.ForEach(d =>
                {
                    MapDeceptor(d);
                });
            }
        }

        /// <summary>
        /// Called only with _lock already held. Registers each sample and additional file under its
        /// lowercase thumbprint and lowercase MD5 whenever that value is not blank, creating a
        /// key's list on first use.
        /// </summary>
        private void MapDeceptor(DsoDeceptor deceptor)
        {
            if (deceptor.Samples != null)
            {
                foreach (DsoSample sample in deceptor.Samples)
                {
                    if (!string.IsNullOrWhiteSpace(sample.DigitalCertThumbprint))
                    {
                        string thumbprint = sample.DigitalCertThumbprint.ToLower();
                        if (!_mapDeceptorsByCert.TryGetValue(thumbprint, out List<DsoDeceptor> certList))
                        {
                            certList = new List<DsoDeceptor>();
                            _mapDeceptorsByCert.Add(thumbprint, certList);
                        }

                        // The DeceptorId check keeps one entry per key, e.g. two samples signed
                        // with the same certificate add the deceptor to that thumbprint's list
                        // only once.
                        if (certList.Find(d => d.DeceptorId == deceptor.DeceptorId) == null)
                        {
                            certList.Add(deceptor);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(sample.HashMD5))
                    {
                        string md5 = sample.HashMD5.ToLower();
                        if (!_mapDeceptorsByMD5.TryGetValue(md5, out List<DsoDeceptor> md5List))
                        {
                            md5List = new List<DsoDeceptor>();
                            _mapDeceptorsByMD5.Add(md5, md5List);
                        }

                        if (md5List.Find(d => d.DeceptorId == deceptor.DeceptorId) == null)
                        {
                            md5List.Add(deceptor);
                        }
                    }
                }
            }
            // Additional files are indexed the same way, so a hash or certificate match on an
            // accompanying file still finds its parent deceptor.
            if (deceptor.AdditionalFiles != null)
            {
                foreach (DsoAdditionalFile sample in deceptor.AdditionalFiles)
                {
                    if (!string.IsNullOrWhiteSpace(sample.DigitalCertThumbprint))
                    {
                        string thumbprint = sample.DigitalCertThumbprint.ToLower();
                        if (!_mapDeceptorsByCert.TryGetValue(thumbprint, out List<DsoDeceptor> certList))
                        {
                            certList = new List<DsoDeceptor>();
                            _mapDeceptorsByCert.Add(thumbprint, certList);
                        }

                        if (certList.Find(d => d.DeceptorId == deceptor.DeceptorId) == null)
                        {
                            certList.Add(deceptor);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(sample.HashMD5))
                    {
                        string md5 = sample.HashMD5.ToLower();
                        if (!_mapDeceptorsByMD5.TryGetValue(md5, out List<DsoDeceptor> md5List))
                        {
                            md5List = new List<DsoDeceptor>();
                            _mapDeceptorsByMD5.Add(md5, md5List);
                        }

                        if (md5List.Find(d => d.DeceptorId == deceptor.DeceptorId) == null)
                        {
                            md5List.Add(deceptor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses MapDeceptor under the caller's lock. Removal matches on DeceptorId rather than
        /// on the object reference, so it removes whichever entry with that id sits in the list.
        /// </summary>
        private void UnMapDeceptor(DsoDeceptor deceptor)
        {
            if (deceptor.Samples != null)
            {
                foreach (DsoSample sample in deceptor.Samples)
                {
                    if (!string.IsNullOrWhiteSpace(sample.DigitalCertThumbprint))
                    {
                        string thumbprint = sample.DigitalCertThumbprint.ToLower();
                        if (_mapDeceptorsByCert.TryGetValue(thumbprint, out List<DsoDeceptor> certList))
                        {
                            DsoDeceptor foundDeceptor = certList.Find(d => d.DeceptorId == deceptor.DeceptorId);
                            if (foundDeceptor != null)
                            {
                                certList.Remove(foundDeceptor);
                            }
                            // Keys with empty lists are dropped so GetMD5Hashes and the lookups
                            // never see a key without deceptors.
                            if (certList.Count == 0)
                            {
                                _mapDeceptorsByCert.Remove(thumbprint);
                            }
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(sample.HashMD5))
                    {
                        string md5 = sample.HashMD5.ToLower();
                        if (_mapDeceptorsByMD5.TryGetValue(md5, out List<DsoDeceptor> md5List))
                        {
                            DsoDeceptor foundDeceptor = md5List.Find(d => d.DeceptorId == deceptor.DeceptorId);
                            if (foundDeceptor != null)
                            {
                                md5List.Remove(foundDeceptor);
                            }
                            if (md5List.Count == 0)
                            {
                                _mapDeceptorsByMD5.Remove(md5);
                            }
                        }
                    }
                }
            }
            if (deceptor.AdditionalFiles != null)
            {
                foreach (DsoAdditionalFile sample in deceptor.AdditionalFiles)
                {
                    if (!string.IsNullOrWhiteSpace(sample.DigitalCertThumbprint))
                    {
                        string thumbprint = sample.DigitalCertThumbprint.ToLower();
                        if (_mapDeceptorsByCert.TryGetValue(thumbprint, out List<DsoDeceptor> certList))
                        {
                            DsoDeceptor foundDeceptor = certList.Find(d => d.DeceptorId == deceptor.DeceptorId);
                            if (foundDeceptor != null)
                            {
                                certList.Remove(foundDeceptor);
                            }
                            if (certList.Count == 0)
                            {
                                _mapDeceptorsByCert.Remove(thumbprint);
                            }
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(sample.HashMD5))
                    {
                        string md5 = sample.HashMD5.ToLower();
                        if (_mapDeceptorsByMD5.TryGetValue(md5, out List<DsoDeceptor> md5List))
                        {
                            DsoDeceptor foundDeceptor = md5List.Find(d => d.DeceptorId == deceptor.DeceptorId);
                            if (foundDeceptor != null)
                            {
                                md5List.Remove(foundDeceptor);
                            }
                            if (md5List.Count == 0)
                            {
                                _mapDeceptorsByMD5.Remove(md5);
                            }
                        }
                    }
                }
            }
        }

        //
        // Helper method to determine if file name matches the local one or its origin name (without copy suffixes)
        //
        private bool MatchDeceptorFileName(string fileName, string localFileName)
        {
            // A missing name on either side never matches.
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(localFileName))
            {
                return false;
            }

            // Only the final file names are compared, without case, so directories never matter.
            fileName = Path.GetFileName(fileName).ToLower();
            localFileName = Path.GetFileName(localFileName).ToLower();
            // Copy suffixes are stripped only from the local name, not from the stored sample
            // name.
            string localFileNameOrigin = ParseFileNameOrigin(localFileName);

            // Stored names containing "install" or "setup" never match by name, even when
            // identical to the local name.
            if (fileName.Contains("install") || fileName.Contains("setup"))
            {
                return false;
            }

            // Example: stored "C:\dl\Tool.exe" and local "D:\x\tool - copy.exe" reduce to
            // "tool.exe" and "tool.exe", so the names match.
            return (fileName == localFileName || fileName == localFileNameOrigin);
        }

        //
        // CreateLocalDeceptor() - public accessible factory to create a local deceptor with a new guid to eventually attach as a deceptor role appended after the deceptor scan
        //
        public static DsoDeceptor CreateLocalDeceptor(string filePathName, string tag, DeceptorData deceptorData)
        {
            // For an unsigned file cert is null and the subject, issuer and thumbprint become
            // empty strings; MapDeceptor skips the blank thumbprint, so such an entry is found by
            // MD5 only.
            X509Certificate cert = Hashes.GetProcessCert(filePathName);
            string certSubject = cert?.Subject ?? string.Empty;
            string certIssuer = cert?.Issuer ?? string.Empty;
            string thumbprint = cert == null ? string.Empty : Hashes.GetHashString(cert.GetCertHash());
            // The name is the tag when one is given, otherwise the bare file name.
            DsoDeceptor dsoDeceptor = new DsoDeceptor
            {
                DeceptorSource = DsoDeceptorSource.Local,
                DateAdded = DateTime.UtcNow.ToString(),
                Guid = System.Guid.NewGuid().ToString(),
                Name = string.IsNullOrEmpty(tag) ? Path.GetFileName(filePathName) : tag,
                Samples = new List<DsoSample>(),
                AdditionalFiles = new List<DsoAdditionalFile>(),
                Company = certSubject
            };

            DsoSample dsoSample = new DsoSample
            {
                FileName = filePathName,
                ProductName = string.IsNullOrEmpty(tag) ? Path.GetFileName(filePathName) : tag,
                HashMD5 = Hashes.GetProcessHashMD5String(filePathName),
                DigitalCertIssuedTo = certSubject,
                DigitalCertIssuer = certIssuer,
                DigitalCertThumbprint =  thumbprint,
                AvBlockList = new string[] { "MeltaTia" },
                AvAllowList = new string[] { "Unknown" }
            };
            // Only when the settings carry a violations dictionary, its first key is added to both
            // violation lists; without settings those lists are not touched here.
            if (deceptorData?._deceptorSettings?.AppEsteemViolations != null)
            {
                var vio = deceptorData._deceptorSettings.AppEsteemViolations.FirstOrDefault();
                dsoDeceptor.AppEsteemViolations.Add(vio.Key);
                dsoDeceptor.AppEsteemNonDeceptorViolations.Add(vio.Key);
            }
            // The new deceptor holds exactly one sample, describing the given file.
            dsoDeceptor.Samples.Add(dsoSample);   
            return dsoDeceptor;
        }

        /// <summary>
        /// Example: "Tool - Copy (2).exe" becomes "tool - copy (2)", then "tool (2)", then "tool",
        /// giving "tool.exe".
        /// </summary>
        public static string ParseFileNameOrigin(string localFileName)
        {
            string localFileNameOrigin = localFileName.ToLower();
            string tempLocalDeceptorFileName = Path.GetFileNameWithoutExtension(localFileNameOrigin);
            string extension = Path.GetExtension(localFileNameOrigin);

            // Only the exact text " - copy" is removed, wherever it appears in the lowercased
            // name.
            tempLocalDeceptorFileName = tempLocalDeceptorFileName.Replace(" - copy", string.Empty).Trim();
            if (tempLocalDeceptorFileName.Contains("(") && tempLocalDeceptorFileName.Contains(")"))
            {
                // Everything from the first "(" onward is dropped, e.g. "app (x86) v2" becomes
                // "app".
                tempLocalDeceptorFileName = tempLocalDeceptorFileName.Split('(')[0].Trim();
            }

            // A name with no extension is returned exactly as passed in, without stripping and
            // without lowercasing.
            if (!string.IsNullOrEmpty(extension))
            {
                localFileNameOrigin = tempLocalDeceptorFileName + extension;
            }
            else
            {
                localFileNameOrigin = localFileName;
            }

            return localFileNameOrigin;
        }
    }
}

/*
 * Keeps an in-memory map from host name to the blocklist that supplied it, built from blocklist
 * descriptions that are passed in or downloaded as JSON. Each list is downloaded from its source
 * URL, preferring the compressed one, stored encrypted in a blocklists folder beside the running
 * assembly, then decrypted, optionally decompressed and parsed into the map. A restore reuses
 * those cached files, while a normal load deletes them and clears the map first. A failing list is
 * recorded as an error without stopping the others, and HaveSettingsChanged compares a fresh
 * download of the descriptions with the loaded set.
 */
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Torvabex.DNS.Service.SDK.Model;
using Torvabex.DNS.Lib.DnsCore.Net;
using Torvabex.Client.Common.Encryption;
using Newtonsoft.Json;

namespace Torvabex.DNS.Service.DNS.Blocklists
{
	public class BlockListSettings : MessageLogSource
    {
        /// <summary>
        /// Host names that are never added to the map even when a list names them, checked with
        /// List.Contains, which is exact and case-sensitive.
        /// </summary>
        public static List<string> DoNotBlockList = new List<string>()
        {
            "localhost",
            "localhost.localdomain",
            "local",
            "broadcasthost",
            "localhost",
            "ip6-localhost",
            "ip6-loopback",
            "ip6-localnet",
            "ip6-mcastprefix",
            "ip6-allnodes",
            "ip6-allrouters",
            "ip6-allhosts"
        };

        private HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Host name to the list that last supplied it; the default comparer makes lookups exact
        /// and case-sensitive, so "Ads.example.com" and "ads.example.com" are separate keys.
        /// </summary>
        private ConcurrentDictionary<string, BlockListInfo> _blockList = new ConcurrentDictionary <string, BlockListInfo>();
		/// <summary>
		/// Lists that parsed successfully; CleanUpBlockListFiles walks this collection to find the
		/// cached files to delete.
		/// </summary>
		private SynchronizedCollection<BlockListInfo> _blockListBlockSources = new SynchronizedCollection<BlockListInfo>();
        /// <summary>
        /// Error records for lists that failed to load, exposed through BlockListErrors and
        /// HasLoadErrors.
        /// </summary>
        private SynchronizedCollection<BlockListErrorInfo> _blockSourceErrors = new SynchronizedCollection<BlockListErrorInfo>();

        public BlockListSettings(IMessageLog logger) : base(logger)
		{
            var handler = new SocketsHttpHandler
            {
                // Handle DNS change:
                PooledConnectionLifetime = TimeSpan.FromSeconds(30) // Set this to a value smaller than DNS TTL.
            };

            HttpClientFactory.Create(handler);
        }

        /// <summary>
        /// Set by each load or restore; HaveSettingsChanged treats an empty or different value as a
        /// change.
        /// </summary>
        public string SourceURL { get; private set; }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while a load adds to the underlying
        /// collection.
        /// </summary>
        public List<BlockListInfo> BlockListInfo { get { return _blockListBlockSources.ToList(); } }
        public List<BlockListErrorInfo> BlockListErrors { get { return _blockSourceErrors.ToList(); } }
        public bool HasLoadErrors { get { return _blockSourceErrors.Count() > 0; } }

        /// <summary>
        /// When blockLists is null the descriptions are downloaded from url; otherwise url is only
        /// stored as SourceURL for later change checks. An error in one list is recorded and the
        /// loop moves on, so the method can finish with a partial map; only failures outside the
        /// per-list loop, such as the description download, are logged and rethrown.
        /// </summary>
        public async Task LoadBlockListSettings(List<BlockListInfo> blockLists, string url)
        {
            try
            {
                SourceURL = url;
                
                if (blockLists == null)
                {
                    blockLists = await _httpClient.DownloadFile<List<BlockListInfo>>(url, 5);
                }

                // Must run before the collection is cleared, because it finds the old files
                // through _blockListBlockSources.
                CleanUpBlockListFiles();

                // The blocked-domain map is cleared here too, so hosts from lists that were
                // dropped stop matching.
                _blockListBlockSources.Clear();
                _blockList.Clear();

                foreach (var list in blockLists)
                {
                    try
                    {
                        // With restore false a non-file source is always downloaded again, even if
                        // a cached file exists.
                        await LoadBlockSource(list, false);

                        // Added only after parsing succeeds, so a failed list is neither counted
                        // by HaveSettingsChanged nor visited by the next clean-up.
                        _blockListBlockSources.Add(list);
                    }
                    catch (Exception e)
                    {
                        _blockSourceErrors.Add(new BlockListErrorInfo(list, $"{e.Message}"));
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Error, $"BlocklistSettings - could not load blocklists from '{url}'", e);

                throw;
            }
		}

        public void CleanUpBlockListFiles()
		{
            // Nothing to delete when no list has loaded yet.
            if (_blockListBlockSources?.Count < 1)
                return;

            foreach (var blockList in _blockListBlockSources)
            {
                RemoveBlockListFile(blockList);
            }
        }

        private void RemoveBlockListFile(BlockListInfo source)
		{
            try
			{
                // Only a set path that currently exists is deleted; a failed delete is logged and
                // the caller's loop continues with the next list.
                if ( !string.IsNullOrEmpty(source?.LocalBlockSource) && File.Exists(source.LocalBlockSource))
				{
                    File.Delete(source.LocalBlockSource);
				}
			}
            catch(Exception e)
			{
                LogMessage(LogMessageType.Error, $"BlocklistSettings - could not remove blocklist file '{source.LocalBlockSource}'", e);
			}
        }

        /// <summary>
        /// Unlike LoadBlockListSettings, neither the map nor the loaded lists are cleared first,
        /// and a list whose cached file still exists is parsed from it without a download, so
        /// entries are appended to whatever is already loaded.
        /// </summary>
        public async Task RestoreBlockListSettings(string urlId, List<BlockListInfo> blocklists)
        {
            try
            {
                SourceURL = urlId;
                foreach (var list in blocklists)
                {
                    try
                    {
                        await LoadBlockSource(list, true);
                        _blockListBlockSources.Add(list);
                    }
                    catch (Exception e)
                    {
                        _blockSourceErrors.Add(new BlockListErrorInfo(list, $"{e.Message}"));
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Error, $"BlocklistSettings - could not load blocklists from '{urlId}'", e);
                throw;
            }
        }

		/// <summary>
		/// True only when the host has an entry and the list that supplied it is enabled; info is
		/// still set to that list when it is disabled and false is returned. The lookup uses the
		/// exact domain string, so an entry for a parent domain does not match its subdomains.
		/// </summary>
		public bool IsBlocked(string domain, out BlockListInfo info)
		{
            return _blockList.TryGetValue(domain, out info) && info.Enabled;
		}

		public BlockListInfo GetBlockListInfo(string blockListName)
		{
           // Matches on Type and returns the first loaded list with that Type, or null.
           return _blockListBlockSources?.FirstOrDefault(bs => bs.Type == blockListName);
		}

		#region Private Methods

		private async Task LoadBlockSource(BlockListInfo info, bool restore )
		{
            // At least one of the two URLs must be set; a null info also ends up here.
            if (string.IsNullOrEmpty(info?.SourceUrl) && string.IsNullOrEmpty(info?.CompressedSourceUrl))
            {
                throw new ArgumentNullException($"DnsBlocklistManager - No blocklist source URL was provided");
            }

            try
			{
                // Disabled lists are refused before any download, so they never add entries; the
                // exception becomes an error record.
                if (!info.Enabled)
                {
                    throw new Exception("The blocklist is disabled");
                }

                string source = GetSourceUrl(info);

                Uri sourceUri = new Uri(source);

                // A file URI is parsed in place and LocalBlockSource points at that file, so no
                // download or cache copy is made.
                if (sourceUri.IsFile )
				{
                    if (!File.Exists(sourceUri.LocalPath))
                    {
                        var err = $"DnsBlocklistManager - The file '{source}' does not exist";

                        LogMessage(LogMessageType.Warning, err);

                        throw new Exception(err);
                    }
                    else
                    {
                        info.LocalBlockSource = sourceUri.LocalPath;

                        LoadBlockFile(info); // Load the block file directly

                        return;
                    }
                }

                // A null LocalBlockSource makes File.Exists false, so a restore without a cached
                // file falls back to downloading.
                if (restore && File.Exists(info.LocalBlockSource))
                {
                    LoadBlockFile(info);
                }
                else
				{
                    await LoadBlockFileFromURL(info);
				}
            }
            catch (Exception e)
            {
                // Rethrown so the calling loop also skips adding this list to the loaded set.
                _blockSourceErrors.Add(new BlockListErrorInfo(info, $"{e.Message}"));
                throw;
            }
		}

		/// <summary>
		/// Prefers CompressedSourceUrl; when it is null or empty, SourceUrl is returned instead.
		/// </summary>
		private static string GetSourceUrl(BlockListInfo info)
		{
            string source = info.CompressedSourceUrl;

            if (string.IsNullOrEmpty(source))
                source = info.SourceUrl;
            return source;
		}

		private async Task LoadBlockFileFromURL(BlockListInfo blockListInfo)
		{
            LogMessage(LogMessageType.Verbose, $"Downloading block file from uri '{GetBlockFileName(blockListInfo)}'...");

            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The cache path is the blocklists subfolder beside the executing assembly, with the
            // name built by GetBlockFileName.
            string blockFile = exeDir + @"\blocklists\" + GetBlockFileName(blockListInfo);

            // The file is written encrypted with the same key LoadBlockFile decrypts with, and
            // LocalBlockSource is set only after the write has finished.
            await _httpClient.DownloadAndEncryptFile(GetSourceUrl(blockListInfo), blockFile, AESEncryption.GetTestEncryptionKey(), 5);

            blockListInfo.LocalBlockSource = blockFile;

            LoadBlockFile(blockListInfo);
        }

		/// <summary>
		/// Builds Type.FileName.txt, using CompressedFileName when it is set; for Type "ads" and
		/// FileName "hosts" it yields "ads.hosts.txt". Each character that is invalid in a file
		/// name becomes an underscore, so "a/b" turns into "a_b".
		/// </summary>
		protected string GetBlockFileName(BlockListInfo blockListInfo)
        {
            var fileName = blockListInfo.CompressedFileName;
            if (string.IsNullOrWhiteSpace(fileName)) fileName = blockListInfo.FileName;

            var blockFile = blockListInfo.Type + "." + fileName + ".txt";

            // Ensure the filename doesn't contain invalid disk filename characters. Replace these with an underscore _.
            blockFile = String.Join("_", blockFile.Split(Path.GetInvalidFileNameChars()));

            return blockFile;
        }

        private void LoadBlockFile(BlockListInfo blockListInfo)
        {
            LogMessage(LogMessageType.Verbose, $"Parsing block file'{blockListInfo.LocalBlockSource}'...");

            // Every file, including one named by a file URI, goes through decryption, so it must
            // hold content encrypted with this key.
            string content = AESEncryption.DecryptStringFromBytes( File.ReadAllBytes(blockListInfo.LocalBlockSource), AESEncryption.GetTestEncryptionKey() );

            // A compressed list stays compressed on disk, since CompressedFileName is still set
            // and the next LoadBlockFile decompresses the content again.
            if (!string.IsNullOrWhiteSpace(blockListInfo.CompressedFileName))
            {
                content = content.Decompress();
            }

            StringReader textReader = new StringReader(content);
            string line = null;
            while ((line = textReader.ReadLine()) != null)
            {
                // ignore comments after a hashtag # and empty lines:
                var hashIndex = line.IndexOf('#');
                if (hashIndex >= 0)
                    line = line.Substring(0, hashIndex);
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Splitting on spaces and tabs lets hosts-file lines with an address column parse
                // the same way as plain domain lists.
                var cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var host in cols)
                {
                    // Skip if the entry is an IP or not a valid host name:
                    if (host.IsIP() || Uri.CheckHostName(host) == UriHostNameType.Unknown)
                        continue;

                    // Skip if it's in the DoNotBlockList host names list.
                    if ( !DoNotBlockList.Contains(host))
                    {
                        // When several lists contain the same host, the last one parsed owns the
                        // entry, and its Enabled flag decides IsBlocked.
                        _blockList.AddOrUpdate(host, blockListInfo, (s, i) => blockListInfo);
                        break;
                    }
                }
            }

            LogMessage(LogMessageType.Verbose, $"Blocklist {blockListInfo.Type} " +
                                                    $"loaded from '{blockListInfo.LocalBlockSource}'. ");
        }

        #endregion

        /// <summary>
        /// Returns true whenever a reload may be needed: an empty or different SourceURL, nothing
        /// loaded, a different count, or any list on either side with no partner having the same
        /// Type and effective source URL. Any exception, including a failed download or bad JSON,
        /// also yields true.
        /// </summary>
        internal async Task<bool> HaveSettingsChanged(string blockListUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(SourceURL)  || SourceURL != blockListUrl )
                {
                    return true;
                }

                // If we have no block lists, we need to refresh no matter what:
                if (_blockListBlockSources == null || _blockListBlockSources?.Count == 0)
                {
                    return true;
                }

                string json = await _httpClient.GetStringAsync(blockListUrl);

                List<BlockListInfo> blocklists = JsonConvert.DeserializeObject<List<BlockListInfo>>(json);

                // If the count of block list records has changed:
                if ( blocklists.Count != _blockListBlockSources.Count )
                {
                    return true;
                }

                // Now check each block list:
                foreach (var list in blocklists)
                {
                    // Skip up to date ones:
                        
                    var result = _blockListBlockSources.FirstOrDefault(bli => (GetSourceUrl(bli) == GetSourceUrl(list)) && bli.Type == list.Type);

                    if ( result is null)
                    {
                        return true;
                    }
                }
                
                // Check for any difference in our current blocklists:
                foreach (var list in _blockListBlockSources)
                {
                    // Skip up to date ones:

                    var result = blocklists.FirstOrDefault(bli => (GetSourceUrl(bli) == GetSourceUrl(list)) && bli.Type == list.Type);

                    if (result is null)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                LogMessage(LogMessageType.Error, $"BlockListSettings::HaveSettingsChanged() - Exception caught testing changes for url '{blockListUrl}'. Returning 'true' by default.");
                return true;
            }
        }
    }
}

/*
 * Plain snapshot of every URL list that BlockedUrlManager stores as one JSON record and reloads on
 * start; each property mirrors one of its in-memory sets.
 */
using System.Collections.Generic;

namespace Agent.BlockedURLs
{
    public class BlockedUrlsCollection
    {
        public BlockedUrlsCollection()
        {
            // Each list starts empty rather than null, so a new instance can be iterated without
            // null checks.
            BlockedURLs = new List<string>();
            Whitelist = new List<string>();
            Blacklist = new List<string>();
            UserBlacklist = new List<string>();
            UserWhitelist = new List<string>();
            DeceptorUrls = new List<string>();
            NeverBlock = new List<string>();
        }

        public List<string> BlockedURLs { get; set; }
        public List<string> Whitelist { get; set; }
        public List<string> Blacklist { get; set; }
        public List<string> UserBlacklist { get; set; }
        public List<string> UserWhitelist { get; set; }
        public List<string> DeceptorUrls { get; set; }
        public List<string> NeverBlock { get; set; }

    }
}

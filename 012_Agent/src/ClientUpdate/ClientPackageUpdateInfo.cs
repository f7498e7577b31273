/*
 * Describes a single package download: source URL, target folder, saved file, expected MD5 hash
 * and whether it was forced.
 */
namespace Agent.ClientUpdate
{
    public class ClientPackageUpdateInfo
    {
        public ClientPackageUpdateInfo()
        {
        }

        public string DownloadFilePath { get; set; }

        public string FilePathName { get; set; }

        public string Url { get; set; }
        
        public string InstallPackageFileHash { get; set; }

        public bool IsForcedUpdate { get; set; }
    }
}

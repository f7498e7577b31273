namespace Torvabex.Client.Common.Helpers
{
    /// <summary>Removes the app's folders at uninstall and shutdown.</summary>
    public static class DirectoryHelper
    {
        /// <summary>Removes the folder only when it holds nothing.</summary>
        public static void DeleteIfEmpty(string path)
        {
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }

        /// <summary>Deletes the folder with its contents.</summary>
        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }
}

namespace Torvabex.Client.Common
{
    /// <summary>File helpers.</summary>
    public static class IOUtility
    {
        /// <summary>Deletes the file if it exists, read-only or not; a failure leaves it in place (callers check File.Exists).</summary>
        public static void FileDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}

namespace Torvabex.Client.Common
{
    /// <summary>
    /// The product's folders: machine-wide company, app, log, temp and driver folders, and the per-user folders.
    /// <see cref="InitializeAppDirectoryNames"/> must run before a path is read.
    /// </summary>
    public static class AppDirectories
    {
        private static ProductInfo _info;

        public static void InitializeAppDirectoryNames(ProductInfo info)
        {
            _info = info;
        }

        public static string CompanyFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _info.CompanyNameShort);
        public static string AppFolderPath => Path.Combine(CompanyFolderPath, _info.AppName);
        public static string LogFolderPath => Path.Combine(CompanyFolderPath, "Logs");
        public static string TempFolderPath => Path.Combine(CompanyFolderPath, "Temp");
        public static string JitDriverStoragePath => Path.Combine(CompanyFolderPath, "JitDriver");
        public static string UserFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _info.CompanyNameShort);
        public static string UserLogFolderPath => Path.Combine(UserFolderPath, "Logs");
        public static string UserWebViewFolderPath => Path.Combine(UserFolderPath, "WebView");

        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }

    /// <summary>Loads the product's identity for a named app and lays out its folders from it.</summary>
    public static class StartupHelper
    {
        public static ProductInfo InitializeAppDirectories(string appName)
        {
            Exception ex = null;
            ProductInfo info = ProductInfo.FromLocalDirectory(ref ex) ?? new ProductInfo
            {
                CompanyFullName = "Torvabex, LP",
                CompanyNameShort = "Torvabex",
                Source = "Locally Generated"
            };
            info.AppName = appName;
            AppDirectories.InitializeAppDirectoryNames(info);
            return info;
        }
    }
}

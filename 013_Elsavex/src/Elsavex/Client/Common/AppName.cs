/*
 * Holds fixed display names and executable file names for each Elsavex program. The static
 * constructor runs Init once, before the first read of any ElsavexAppNames property, so every
 * property is set by the time a caller reads it. The private setters stop code outside the class
 * from replacing the entries. For most entries Name is ExeName without ".exe", which is the form
 * Process.GetProcessesByName expects.
 */
namespace Elsavex.Client.Common
{
    public class AppName
    {
        public AppName() 
        {
        }

        public string? Name { set; get; }
        public string? ExeName { set; get; }
    }

    public class ElsavexAppNames
    {
        static ElsavexAppNames()
        {
            Init();
        }
        public static AppName Agent { get; private set; }
        public static AppName UserAgent { get; private set; }
        public static AppName StartUp { get; private set; }
        public static AppName Shutdown { get; private set; }
        public static AppName Watchdog { get; private set; }
        public static AppName DNS { get; private set; }
        public static AppName DnsUninstall { get; private set; }

        public static AppName NativeMessageHost { get; private set; }

        static private void Init()
        {
            Agent = new AppName()
            {
                Name = "Elsavex",
                ExeName = "Elsavex.exe"
            };

            UserAgent = new AppName()
            {
                Name = "Elsavex.UserAgent",
                ExeName = "Elsavex.UserAgent.exe"
            };

            StartUp = new AppName()
            {
                Name = "Elsavex.StartUp",
                ExeName = "Elsavex.StartUp.exe"
            };

            Shutdown = new AppName()
            {
                Name = "Elsavex.Shutdown",
                ExeName = "Elsavex.Shutdown.exe",
            };

            Watchdog = new AppName()
            {
                Name = "Elsavex.Watchdog",
                ExeName = "Elsavex.Watchdog.exe"
            };

            DNS = new AppName()
            {
                Name = "Elsavex.DNS.WorkerService",
                ExeName = "Elsavex.DNS.WorkerService.exe"
            };

            // Here Name and ExeName differ in their first part, so looking this program up by Name
            // and by ExeName gives different strings.
            DnsUninstall = new AppName()
            {
                Name = "Elsavex.DNS.Uninstall",
                ExeName = $@"Torvabex.DNS.Uninstall.exe"
            };

            NativeMessageHost = new AppName()
            {
                Name = "Elsavex.NativeMessagingHost",
                ExeName = "Elsavex.NativeMessagingHost.exe"
            };
        }
    }
}

using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Torvabex.Client.Scans.SystemScans.SystemInfo;
using Torvabex.Client.Scans.SystemScans.SystemInfo.SecurityCenter;
using Torvabex.Client.Scans.SystemScans.SystemInfo.Win32_VideoController;

namespace Torvabex.Client.Scans.SystemScans
{
    /// <summary>
    /// Snapshot of the machine: computer name, drives, video controllers (WMI Win32_VideoController) and the
    /// security products registered in WMI root\SecurityCenter2. Windows only.
    /// </summary>
    public class SystemInfoScan
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT nameType, StringBuilder buffer, ref uint size);

        public DateTime ScanDate { get; set; }
        public string ComputerName { get; set; }
        public string ComputerDnsName { get; set; }
        public List<Model.DriveInfo> Drives { get; set; }
        public List<VideoControllerInfo> VideoControllers { get; set; }
        public List<AntiVirusProduct> AntiVirusProducts { get; set; }
        public List<AntiSpywareProduct> AntiSpywareProducts { get; set; }
        public List<FirewallProduct> FirewallProducts { get; set; }

        public static SystemInfoScan Get()
        {
            return new SystemInfoScan
            {
                ScanDate = DateTime.UtcNow,
                ComputerName = GetComputerName(COMPUTER_NAME_FORMAT.ComputerNameNetBIOS),
                ComputerDnsName = GetComputerName(COMPUTER_NAME_FORMAT.ComputerNameDnsFullyQualified),
                Drives = Model.DriveInfo.GetDriveInfo(),
                VideoControllers = GetVideoControllers(),
                AntiVirusProducts = SecurityCenter2.GetInstalledAntiVirusProducts(),
                AntiSpywareProducts = SecurityCenter2.GetInstalledAntiSpywareProducts(),
                FirewallProducts = SecurityCenter2.GetInstalledFirewallProducts()
            };
        }

        private static string GetComputerName(COMPUTER_NAME_FORMAT format)
        {
            uint size = 0;
            GetComputerNameEx(format, null, ref size);
            var buffer = new StringBuilder((int)size);
            return GetComputerNameEx(format, buffer, ref size) ? buffer.ToString() : string.Empty;
        }

        private static List<VideoControllerInfo> GetVideoControllers()
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_VideoController");
            using var objects = searcher.Get();
            var controllers = new List<VideoControllerInfo>();
            foreach (ManagementBaseObject mo in objects)
            {
                var reader = new Win32_VideoControllerReader(mo);
                controllers.Add(new VideoControllerInfo
                {
                    Name = reader.Name,
                    VideoProcessor = reader.VideoProcessor,
                    AdapterRAM = reader.AdapterRAM,
                    DriverVersion = reader.DriverVersion,
                    DriverDate = reader.DriverDate,
                    CurrentHorizontalResolution = reader.CurrentHorizontalResolution,
                    CurrentVerticalResolution = reader.CurrentVerticalResolution,
                    CurrentRefreshRate = reader.CurrentRefreshRate,
                    Status = reader.Status
                });
            }
            return controllers;
        }
    }

    /// <summary>
    /// The fields of one WMI Win32_VideoController instance that the system info scan reports.
    /// </summary>
    public class VideoControllerInfo
    {
        public string Name { get; set; }
        public string VideoProcessor { get; set; }
        public uint AdapterRAM { get; set; }
        public string DriverVersion { get; set; }
        public DateTime DriverDate { get; set; }
        public uint CurrentHorizontalResolution { get; set; }
        public uint CurrentVerticalResolution { get; set; }
        public uint CurrentRefreshRate { get; set; }
        public string Status { get; set; }
    }
}

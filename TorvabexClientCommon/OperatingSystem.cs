namespace Torvabex.Client.Common
{
    /// <summary>Windows versions, oldest first, so a later version compares greater.</summary>
    public enum OperatingSystemEnum
    {
        Unknown = 0,
        WindowsXP = 51,
        WindowsVista = 60,
        Windows7 = 61,
        Windows8 = 62,
        Windows81 = 63,
        Windows10 = 100,
        Windows11 = 110
    }

    /// <summary>The running Windows version, as <see cref="OSUtility.GetOperatingSystemInfo"/> found it.</summary>
    public class OperatingSystem
    {
        public OperatingSystem(OperatingSystemEnum operatingSystemEnum, Version version)
        {
            OperatingSystemEnum = operatingSystemEnum;
            Version = version;
        }

        public OperatingSystemEnum OperatingSystemEnum { get; }
        public Version Version { get; }
        public bool IsAtLeastWindows10 => OperatingSystemEnum >= OperatingSystemEnum.Windows10;

        public override string ToString() => $"{OperatingSystemEnum} ({Version})";
    }

    /// <summary>Detects the running Windows version (build 22000 and later is Windows 11).</summary>
    public static class OSUtility
    {
        public static OperatingSystem GetOperatingSystemInfo()
        {
            System.OperatingSystem os = Environment.OSVersion;
            Version v = os.Version;
            OperatingSystemEnum value = OperatingSystemEnum.Unknown;
            if (os.Platform == PlatformID.Win32NT)
            {
                value = (v.Major, v.Minor) switch
                {
                    (10, _) => v.Build >= 22000 ? OperatingSystemEnum.Windows11 : OperatingSystemEnum.Windows10,
                    (6, 3) => OperatingSystemEnum.Windows81,
                    (6, 2) => OperatingSystemEnum.Windows8,
                    (6, 1) => OperatingSystemEnum.Windows7,
                    (6, 0) => OperatingSystemEnum.WindowsVista,
                    (5, _) => OperatingSystemEnum.WindowsXP,
                    _ => v.Major > 10 ? OperatingSystemEnum.Windows11 : OperatingSystemEnum.Unknown
                };
            }

            return new OperatingSystem(value, v);
        }
    }
}

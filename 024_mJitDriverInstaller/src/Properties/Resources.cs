// Stands in for the generated resource class of the driver installer. DriverInstall is the embedded installer
// binary, which is not in the tree: DriverInstall.bin beside this file is a blank placeholder.
namespace mJitDriverInstaller.Properties
{
    internal static class Resources
    {
        internal static byte[] DriverInstall
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("mJitDriverInstaller.Properties.DriverInstall.bin"))
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }
}

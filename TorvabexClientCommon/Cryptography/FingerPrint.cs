using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Torvabex.Client.Common.Cryptography
{
    /// <summary>
    /// Hardware fingerprint of the machine, read once through WMI (processor id, board, BIOS and product UUID).
    /// <see cref="MachineId"/> and <see cref="GetUniqueIdentifier"/> are hashes of it, so they are stable for the machine.
    /// </summary>
    public class FingerPrint
    {
        private readonly string _hardware;

        private FingerPrint(string hardware)
        {
            _hardware = hardware;
            MachineId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hardware)), 0, 16);
        }

        public string MachineId { get; }

        public static FingerPrint Get()
        {
            var sb = new StringBuilder();
            sb.Append(Query("Win32_Processor", "ProcessorId"));
            sb.Append('|').Append(Query("Win32_BaseBoard", "SerialNumber"));
            sb.Append('|').Append(Query("Win32_BIOS", "SerialNumber"));
            sb.Append('|').Append(Query("Win32_ComputerSystemProduct", "UUID"));
            return new FingerPrint(sb.ToString());
        }

        /// <summary>A GUID derived from the hardware fingerprint.</summary>
        public string GetUniqueIdentifier()
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("uuid|" + _hardware));
            return new Guid(hash.AsSpan(0, 16)).ToString();
        }

        private static string Query(string wmiClass, string property)
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                string value = obj[property]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }
    }
}

/*
 * Numbers computer-name formats from 0 through 7 in the same order as the Windows
 * COMPUTER_NAME_FORMAT enumeration. If these values reach native name functions, reordering the
 * members would change which format is requested.
 */
using System.Net.NetworkInformation;
using Torvabex.Client.Common;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json;
using Torvabex.Client.Scans.Model;

namespace Torvabex.Client.Scans.SystemScans.SystemInfo
{
    public enum COMPUTER_NAME_FORMAT
    {
        ComputerNameNetBIOS,
        ComputerNameDnsHostname,
        ComputerNameDnsDomain,
        ComputerNameDnsFullyQualified,
        ComputerNamePhysicalNetBIOS,
        ComputerNamePhysicalDnsHostname,
        ComputerNamePhysicalDnsDomain,
        ComputerNamePhysicalDnsFullyQualified
    }
}

namespace Torvabex.Client.Scans.SystemScans
{
    /// <summary>
    /// One antivirus, antispyware or firewall product registered in WMI root\SecurityCenter2.
    /// </summary>
    public class SecurityCenterProduct
    {
        public string DisplayName { get; set; }
        public string InstanceGuid { get; set; }
        public string PathToSignedProductExe { get; set; }
        public string PathToSignedReportingExe { get; set; }
        public uint ProductState { get; set; }
    }
}

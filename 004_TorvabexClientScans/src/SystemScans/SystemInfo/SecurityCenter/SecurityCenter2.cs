/*
 * Queries the Windows Security Center WMI namespace for antivirus, antispyware and firewall
 * products and turns each result into a typed product object. Each query method runs its searcher
 * and passes the collection to GetProducts. GetProducts copies five shared properties through
 * Security2ProductReader. The searcher and collection are disposed only after the list is built,
 * so every object is read while still valid.
 */
using System.Collections.Generic;
using System.Management;

namespace Torvabex.Client.Scans.SystemScans.SystemInfo.SecurityCenter;

public class SecurityCenter2 {
    public static List<AntiVirusProduct> GetInstalledAntiVirusProducts() {
        using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM AntiVirusProduct");
        using var objects = searcher.Get();
        return GetProducts<AntiVirusProduct>(objects);
    }

    public static List<AntiSpywareProduct> GetInstalledAntiSpywareProducts() {
        using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM AntiSpywareProduct");
        using var objects = searcher.Get();
        return GetProducts<AntiSpywareProduct>(objects);
    }

    public static List<FirewallProduct> GetInstalledFirewallProducts() {
        using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM FirewallProduct");
        using var objects = searcher.Get();
        return GetProducts<FirewallProduct>(objects);
    }

    public static List<TYPE> GetProducts<TYPE>(ManagementObjectCollection objects) where TYPE : SecurityCenterProduct, new() {
        // A null collection gives a capacity of 0 and, on the next line, an empty list rather than
        // an exception.
        var products = new List<TYPE>(objects?.Count ?? 0);
        if(objects == null) return products;
        foreach(ManagementBaseObject mo in objects) {
            var reader = new Security2ProductReader(mo);
            // The new() constraint lets one loop build any product subtype. Properties that are
            // missing or unreadable arrive as null, or 0 for productState.
            products.Add(new TYPE() {
                DisplayName = reader.displayName,
                InstanceGuid = reader.instanceGuid,
                PathToSignedProductExe = reader.pathToSignedProductExe,
                PathToSignedReportingExe = reader.pathToSignedReportingExe,
                ProductState = reader.productState
            });
        }
        return products;
    }
}

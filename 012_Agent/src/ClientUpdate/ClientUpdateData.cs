/*
 * Installer settings mapped from the app settings' installerSettings JSON and persisted as the
 * installed-package record.
 */
namespace Agent.ClientUpdate;

public class ClientUpdateData
{
    public string InstallPackageUrl { get; set; }
    
    public string InstallPackageFileHashUrl { get; set; }
    
    public string InstallPackageUpdateArgs { get; set; }
    
    public string InstallPackageHash { get; set; }
}

using Agent.ElsavexExtensions;

namespace Agent.AppEvents.Events
{
    /// <summary>
    /// Carries install info when a Elsavex extension is uninstalled.
    /// </summary>
    internal class ElsavexExtensionUninstalledEvent : IAppEvent<ElsavexExtensionInstallInfo>
    {
        public ElsavexExtensionUninstalledEvent() : base(AppEventType.ElsavexExtensionUninstalled) { }
        public ElsavexExtensionUninstalledEvent(ElsavexExtensionInstallInfo data) : base(AppEventType.ElsavexExtensionUninstalled, data) { }
    }
}

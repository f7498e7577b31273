using Agent.ElsavexExtensions;

namespace Agent.AppEvents.Events
{
    /// <summary>
    /// Carries install info when a Elsavex extension is installed.
    /// </summary>
    internal class ElsavexExtensionInstalledEvent : IAppEvent<ElsavexExtensionInstallInfo>
    {
        public ElsavexExtensionInstalledEvent() : base(AppEventType.ElsavexExtensionInstalled) { }
        public ElsavexExtensionInstalledEvent(ElsavexExtensionInstallInfo data) : base(AppEventType.ElsavexExtensionInstalled, data) { }
    }
}

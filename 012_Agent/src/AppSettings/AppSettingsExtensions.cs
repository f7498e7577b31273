/*
 * Adds an extension that reads the agent setting keyed by the method's own name as agent event
 * settings.
 */
using Agent.AppEvents.Throttling;
using Elsavex.Front.SDK.Helpers;

namespace Agent.AppSettings;

public static class AppSettingsExtensions
{
    public static AgentEventSettings AgentEventSettings(this AppSettingsContainer settings)
        => settings.GetAgentSetting<AgentEventSettings>(nameof(AgentEventSettings));
}

/*
 * Reads typed values from the agent JSON section of the settings held in CurrentSettings. The
 * string properties call GetAgentSetting with a fixed key on every access. Nothing is cached, so
 * they always reflect the settings object currently assigned.
 */
using System.Text.Json;
using Elsavex.Front.SDK.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsavex.Front.SDK.Helpers;

public class AppSettingsContainer(ApplicationSettings? settings, bool fromPersistence)
{
    public const string DECEPTOR_SETTINGS_URL_PATH = "PublicDeceptorSettingsURL";
    public const string DNS_SETTINGS_PATH = "dnsSettings";
    public const string IOT_CONNECTION_PATH = "IotConnection";
    public const string GEO_DATA_PATH = "geoDataEndpoint";
    
    public bool FromPersistence { get; set; } = fromPersistence;
    public ApplicationSettings? CurrentSettings { get; set; } = settings;

    //Using Agent JObject Settings
    public string? IotConnectionString => GetAgentSetting<string>(IOT_CONNECTION_PATH);
    public string? DeceptorSettingsURL => GetAgentSetting<string>(DECEPTOR_SETTINGS_URL_PATH);
    public string? GeoDataEndpoint => GetAgentSetting<string>(GEO_DATA_PATH);

    /// <summary>
    /// Matches the key ignoring case and throws NullReferenceException when there are no settings
    /// or agent section. defaultValue is used only when the key is absent; a key holding JSON null
    /// still yields a token.
    /// </summary>
    public T? GetAgentSetting<T>(string property, T? defaultValue = default)
    {
        if (this.CurrentSettings?.AgentSettings is null)
            throw new NullReferenceException($"AgentSettings are null");

        var token = this.CurrentSettings.AgentSettings.GetValue(property, StringComparison.CurrentCultureIgnoreCase);
        if (token is null) return defaultValue;

        //WORKAROUND for deserializing on a custom Json Converters
        if (token is JObject)
            return JsonConvert.DeserializeObject<T>(token.ToString());

        return token.ToObject<T>();
    }
}

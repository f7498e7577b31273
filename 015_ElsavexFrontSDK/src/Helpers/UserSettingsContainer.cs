/*
 * Reads typed values from the current and previous user settings JSON by dotted path, so
 * "userOverrideLists.domainBlackList" walks into the nested userOverrideLists object. The list
 * helpers all go through the two generic getters. Those getters deserialize objects and arrays
 * again from their text and cast any other token. The relevant settings object must be assigned
 * before a getter is called, or UserSettingsNullException is thrown.
 */
using Elsavex.Front.SDK.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization;
using System.Text.Json;

namespace Elsavex.Front.SDK.Helpers;

public class UserSettingsContainer
{
    public const string BLOCKLIST_PROPERTY = "blockLists";
    public const string DOMAIN_BLACKLIST_PROPERTY = "userOverrideLists.domainBlackList";
    public const string DOMAIN_WHITELIST_PROPERTY = "userOverrideLists.domainWhiteList";
    public const string URL_BLACKLIST_PROPERTY = "userOverrideLists.urlBlackList";
    public const string URL_WHITELIST_PROPERTY = "userOverrideLists.urlWhiteList";

    public bool FromPersistence { get; set; }
    public UserSettings? CurrentSettings { get; set; }
    public UserSettings? PreviousSettings { get; set; }

    /// <summary>
    /// A path that selects nothing returns defaultValue. The final cast is bound at runtime through
    /// dynamic, so a T the token cannot convert to fails only when called.
    /// </summary>
    public T? GetUserSettingValue<T>(string property, T? defaultValue = default)
    {
        if (this.CurrentSettings?.Settings is null) throw new UserSettingsNullException();
        dynamic? token = this.CurrentSettings.Settings.SelectToken(property);
        if (token == null) return defaultValue;

        //WORKAROUND for deserializing on a custom Json Converters
        if (token is JObject || token is JArray)
            return JsonConvert.DeserializeObject<T>(token.ToString());

        return (T)token;
    }

    /// <summary>
    /// Same lookup against PreviousSettings, so it throws when no previous settings are set even if
    /// current ones exist.
    /// </summary>
    public T? GetPreviousSettingValue<T>(string property, T? defaultValue = default)
    {
        if (this.PreviousSettings?.Settings is null) throw new UserSettingsNullException();
        dynamic? token = this.PreviousSettings.Settings.SelectToken(property);
        if (token == null) return defaultValue;

        //WORKAROUND for deserializing on a custom Json Converters
        if (token is JObject || token is JArray)
            return JsonConvert.DeserializeObject<T>(token.ToString());

        return (T)token;
    }

    /// <summary>
    /// Expects blockLists to be a JSON object whose values are booleans, keyed by string.
    /// </summary>
    public Dictionary<string, bool>? GetBlocklist() => GetUserSettingValue<Dictionary<string, bool>>(BLOCKLIST_PROPERTY);

    public List<UrlListItem>? GetUrlBlacklist() => GetUserSettingValue<List<UrlListItem>>(URL_BLACKLIST_PROPERTY);

    public List<UrlListItem>? GetUrlWhitelist() => GetUserSettingValue<List<UrlListItem>>(URL_WHITELIST_PROPERTY);

    public List<DomainListItem>? GetDomainBlacklist() => GetUserSettingValue<List<DomainListItem>>(DOMAIN_BLACKLIST_PROPERTY);

    public List<DomainListItem>? GetDomainWhitelist() => GetUserSettingValue<List<DomainListItem>>(DOMAIN_WHITELIST_PROPERTY);

    /// <summary>
    /// Reads the same paths as the current domain helpers, but from PreviousSettings.
    /// </summary>
    public List<DomainListItem>? GetPrevDomainBlacklist() => GetPreviousSettingValue<List<DomainListItem>>(DOMAIN_BLACKLIST_PROPERTY);

    public List<DomainListItem>? GetPrevDomainWhitelist() => GetPreviousSettingValue<List<DomainListItem>>(DOMAIN_WHITELIST_PROPERTY);
}

/// <summary>
/// Thrown by both getters when the settings object they read, or its JSON, is null.
/// </summary>
public class UserSettingsNullException : Exception
{
    public UserSettingsNullException()
    {
    }

    public UserSettingsNullException(string? message) : base(message)
    {
    }

    public UserSettingsNullException(string? message, Exception? innerException) : base(message, innerException)
    {
    }

    protected UserSettingsNullException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}

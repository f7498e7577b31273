/*
 * Reads a comma separated string of enum names into one combined flags value, using a fixed
 * default for any name that fails to parse.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Elsavex.Front.SDK.Helpers;

public class TolerantStringFlagsEnumConverter<T>(T defaultValue)
    : StringEnumConverter where T : struct, Enum
{
    private readonly T _defaultValue = defaultValue;

    /// <summary>
    /// Example: "Drivers, PageBoost" gives 1|64 = 65. Any non-string token yields default(T).
    /// </summary>
    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        => reader.TokenType == JsonToken.String
            ? reader.Value!
                .ToString()!
                .Split(',')
                .Select(value => Enum.TryParse(value.Trim(), ignoreCase: true, out T flag) ? flag : _defaultValue)
                .Aggregate((current, next) => (T)(object)((int)(object)current | (int)(object)next))
            : default(T);
}

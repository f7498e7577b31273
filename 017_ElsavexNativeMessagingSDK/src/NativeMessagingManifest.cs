/*
 * Holds the fields of a native messaging manifest file as NativeMessagingHost deserializes it,
 * with property names matching the JSON keys.
 */
namespace Elsavex.NativeMessaging.SDK
{
    public class NativeMessagingManifest
    {
        public string? name { get; set; }
        public string? description { get; set; }
        public string? path { get; set; }
        public string? type { get; set; }
        public List<string>? allowed_origins { get; set; }
    }
}

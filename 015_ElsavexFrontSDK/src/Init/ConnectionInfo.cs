/*
 * Plain connection settings. The non-nullable strings stay null until assigned, despite their
 * types.
 */
namespace Elsavex.Front.SDK.Init
{
    public class ConnectionInfo
    {
        public string BaseServiceUrl { get; set; } = default!;
        public string ApiKey { get; set; } = default!;
        public int MaxRetryCount { get; set; }
        public bool EncryptApiKey { get; set; }
    }
}

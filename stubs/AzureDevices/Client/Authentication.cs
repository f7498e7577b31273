// Stands in for the Azure IoT device SDK's token authentication (Microsoft.Azure.Devices.Client
// IAuthenticationMethod, DeviceAuthenticationWithToken, SharedAccessSignatureBuilder). Tokens take the
// documented IoT hub form "SharedAccessSignature sr={url-encoded resource}&sig={signature}&se={expiry}",
// the signature being the base64 HMAC-SHA256, keyed by the base64-decoded device key, of "{sr}\n{se}".
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Azure.Devices.Client
{
    public interface IAuthenticationMethod
    {
    }

    public class DeviceAuthenticationWithToken(string deviceId, string token) : IAuthenticationMethod
    {
        internal string DeviceId { get; } = deviceId;
        internal string Token { get; } = token;
    }

    public class SharedAccessSignatureBuilder
    {
        public string Key { get; set; }
        public string Target { get; set; }
        public TimeSpan TimeToLive { get; set; }

        public string ToSignature()
        {
            string resource = WebUtility.UrlEncode(Target);
            string expiry = DateTimeOffset.UtcNow.Add(TimeToLive).ToUnixTimeSeconds().ToString();
            return $"SharedAccessSignature sr={resource}&sig={WebUtility.UrlEncode(Sign(Key, resource, expiry))}&se={expiry}";
        }

        /// <summary>True when the token is for <paramref name="target"/>, unexpired and signed with one of the keys.</summary>
        internal static bool IsValid(string token, string target, params string[] keys)
        {
            const string prefix = "SharedAccessSignature ";
            if (token == null || !token.StartsWith(prefix, StringComparison.Ordinal)) return false;

            var fields = token.Substring(prefix.Length).Split('&')
                .Select(field => field.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => pair[1]);
            if (!fields.TryGetValue("sr", out string resource) || !fields.TryGetValue("sig", out string signature) ||
                !fields.TryGetValue("se", out string expiry) || !long.TryParse(expiry, out long expirySeconds))
                return false;

            return string.Equals(WebUtility.UrlDecode(resource), target, StringComparison.OrdinalIgnoreCase) &&
                expirySeconds > DateTimeOffset.UtcNow.ToUnixTimeSeconds() &&
                keys.Any(key => key != null && Sign(key, resource, expiry) == WebUtility.UrlDecode(signature));
        }

        private static string Sign(string key, string resource, string expiry)
        {
            using var hmac = new HMACSHA256(Convert.FromBase64String(key));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
        }
    }
}

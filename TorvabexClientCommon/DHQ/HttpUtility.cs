namespace Torvabex.Client.Common.DHQ
{
    /// <summary>URL query helpers.</summary>
    public static class HttpUtility
    {
        /// <summary>
        /// Appends <paramref name="key"/>=<paramref name="value"/> (both escaped) to the query of <paramref name="url"/>,
        /// with '?' or '&amp;' as needed and ahead of any '#fragment'.
        /// </summary>
        public static string AddArgumentToURL(string url, string key, string value)
        {
            url ??= string.Empty;
            int hash = url.IndexOf('#');
            string fragment = hash < 0 ? string.Empty : url.Substring(hash);
            string baseUrl = hash < 0 ? url : url.Substring(0, hash);
            string separator = !baseUrl.Contains('?') ? "?" : baseUrl.EndsWith('?') || baseUrl.EndsWith('&') ? string.Empty : "&";
            return $"{baseUrl}{separator}{Uri.EscapeDataString(key)}={Uri.EscapeDataString(value ?? string.Empty)}{fragment}";
        }
    }
}

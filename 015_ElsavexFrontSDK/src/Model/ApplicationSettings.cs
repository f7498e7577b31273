/*
 * Result of SettingsService.GetApplicationSettings; the two JObject members keep the server's JSON
 * unparsed, so their fields are not fixed here.
 */
using Newtonsoft.Json.Linq;

namespace Elsavex.Front.SDK.Model
{
    public class ApplicationSettings
    {
        public string Channel { get; set; }
        public JObject AgentSettings { get; set; }
        public JObject KnownEntities { get; set; }
    }
}

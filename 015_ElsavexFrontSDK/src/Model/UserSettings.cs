/*
 * Wraps user settings JSON. The parameterless constructor leaves Settings null, which makes the
 * container getters throw.
 */
using Newtonsoft.Json.Linq;

namespace Elsavex.Front.SDK.Model;

public class UserSettings
{
	public JObject? Settings { get; set; }

	public UserSettings()
	{
	}

	public UserSettings(JObject settings)
	{
		this.Settings = settings;
	}
}

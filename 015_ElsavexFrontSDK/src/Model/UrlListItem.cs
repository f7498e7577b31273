/*
 * Entry in the URL lists that UserSettingsContainer reads, with its added time.
 */
using System.Text.Json.Serialization;

namespace Elsavex.Front.SDK.Model;

public class UrlListItem
{
	public string Url { get; set; } = default!;
	public DateTime DateAdded { get; set; }
}

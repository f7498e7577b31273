/*
 * Keeps a combined, lowercased lookup of named entities and a list of allowed domains. Both are
 * built from two parts of the application settings, the KnownEntities node and the agent settings.
 * Both collections are rebuilt under one lock on construction and again after every remote
 * settings event. The query methods answer whether a name is known, which location it maps to, and
 * whether a URL matches an entity's path or falls under an allowed domain.
 */
using Elsavex.Front.SDK.Model;
using Agent.AppEvents;
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Agent.AppEvents.Events;
using Torvabex.Client.Common.Logging;
using System.Linq;
using System.Text.Json;

namespace Agent.AppSettings
{
	public class KnownEntitiesManager : MessageLogSource
	{
		private IKnownEntitySettings _knownEntitySettings;
		private object _lock = new object();
		/// <summary>
		/// Keys and values are stored lowercased, so every lookup lowercases its input first.
		/// </summary>
		private readonly Dictionary<string, string> _combinedEntities = new Dictionary<string, string>();
		private readonly List<string> _combinedDomains = new List<string>();

		public KnownEntitiesManager(ApplicationSettings settings, IAppEventDistributor events, IMessageLog log) : base (log)
		{
			_knownEntitySettings = new KnownEntitySettings();

			// Set initial values and start watching for remote updates			
			UpdateEntities(settings);
			// Initial values are applied before subscribing, so a settings event cannot interleave
			// with the first build.
			events.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnAppSettingsUpdated);
		}

		public void UpdateEntities(ApplicationSettings settings)
		{
			// Null settings leave the current entities and domains untouched.
			if (settings == null)
				return;

			lock (_lock)
			{
				_combinedEntities.Clear();
				_combinedDomains.Clear();

				var knownEntities = settings?.KnownEntities?.Property("Entities")?.Value?.ToString();
				var knownDomains = settings?.KnownEntities?.Property("Domains")?.Value?.ToString();

				var agentEntities = settings?.AgentSettings?.Property("namedLocations")?.Value?.ToString();
				var domainWhiteList = settings?.AgentSettings?.Property("domainWhitelist")?.Value?.ToString();

				// Missing parts are only logged. Each part that is present is still applied, so
				// the result can be partial.
				if (knownEntities == null || knownDomains == null || agentEntities == null || domainWhiteList == null)
				{
					LogMessage(LogMessageType.Verbose, "KnownEntitiesManager - No known entities could be found. Entities cannot be updated.");
				}

				// deserialize json strings to objects
				var entities = knownEntities != null ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(knownEntities) : null;
				var domains = knownDomains != null ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(knownDomains) : null;

				var agentDynEntities = agentEntities != null ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(agentEntities) : null;
				var agentDynDomains = domainWhiteList != null ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(domainWhiteList) : null;

				// copy values to in-memory entity lists
				_knownEntitySettings.Entities = entities;
				_knownEntitySettings.Domains = domains;

				// Agent named locations are added first, so on a duplicate lowercased name they
				// win over KnownEntities. For example, agent "UI" to a and known "ui" to b gives
				// "ui" to a.
				List<KeyValuePair<string, string>> agentEntitiesList = (agentDynEntities
					?.ToList()) ?? new();
				if (_knownEntitySettings?.Entities != null)
				{
					agentEntitiesList
						.AddRange(_knownEntitySettings.Entities);
				};

				foreach (var e in agentEntitiesList)
				{
					var key = e.Key.ToLower();
					// Stray double quotes around a value are trimmed after lowercasing.
					var val = e.Value.ToLower()
						.Trim('"');

					if (!_combinedEntities.ContainsKey(key))
					{
						_combinedEntities.Add(key, val);
					}
				}

				// Agent domains come first and duplicates are kept, which does not affect
				// matching.
				if (agentDynDomains != null)
					_combinedDomains.AddRange(agentDynDomains);
				if (_knownEntitySettings?.Domains != null)
					_combinedDomains.AddRange(_knownEntitySettings.Domains);
			}
		}

		public bool IsKnownEntity(string name)
		{
			lock (_lock)
			{
				return _combinedEntities?.ContainsKey(name.ToLower()) ?? false;
			}
		}

		public string GetKnownEntity(string name)
		{
			string entity = string.Empty;
			lock (_lock)
			{
				// Returns null, not the initial empty string, when the name is unknown, because
				// TryGetValue assigns the default on a miss.
				_combinedEntities.TryGetValue(name.ToLower(), out entity);
			}

			return entity;
		}

		public bool EntityIsAccountPortalLocation(string name)
		{
			lock (_lock)
			{
				string entity;
				// The name is lowercased here, as in the other lookups, and unknown
				// names throw.
				if (!_combinedEntities.TryGetValue(name.ToLower(), out entity))
				{
					throw new Exception("KnownEntityManager::EntityNeedsToken() - '" + name + "' is not a known entity.");
				}
			}

			List<string> portalUrls = new() { "support", "updatepayment", "overview", "userportal", "licenseexceeded", "licenseexpired", "subscriptiondetail" };
			return portalUrls.Contains(name.ToLower());
		}

		public bool IsWebUI(string url)
		{
			if (Uri.TryCreate(url, UriKind.Absolute, out Uri testUri))
			{
				string hostname = testUri.GetLeftPart(UriPartial.Path).ToLower();

				string uiEntity = null;

				if (_combinedEntities?.TryGetValue("ui", out uiEntity) ?? false)
				{
					if (Uri.TryCreate(uiEntity, UriKind.RelativeOrAbsolute, out Uri uiUri))
					{
						string uiHostName = uiUri.GetLeftPart(UriPartial.Path).ToLower();

						if (hostname == uiHostName)
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		public bool IsAllowedURL(string url)
		{
			lock (_lock)
			{
				if (Uri.TryCreate(url, UriKind.Absolute, out Uri testUri))
				{
					string hostname = testUri.GetLeftPart(UriPartial.Path).ToLower();

					// This loop runs under _lock.
					foreach (var known in _combinedEntities)
					{
						// A relative entity value parses here but makes GetLeftPart throw; the
						// catch skips it.
						if (Uri.TryCreate(known.Value, UriKind.RelativeOrAbsolute, out Uri uri))
						{
							try
							{
								string knownHostName = uri.GetLeftPart(UriPartial.Path).ToLower();

								if (hostname == knownHostName)
								{
									return true;
								}
							}
							catch
							{
								// Skip invalid entries
							}
						}
					}

					// also check authority part of url against known domains
					string authority = testUri.Authority.ToLower();
					string host = testUri.Host.ToLower();

					foreach (var domain in _combinedDomains) {
						if (MatchesDomain(host, domain) || MatchesDomain(authority, domain)) 
						{
							return true; 
						}					
					}
				}
			}

			return false;
		}

		private static bool MatchesDomain(string name, string domain)
		{
			// Leading dots are stripped, so ".example.com" and "example.com" behave the same, and
			// an entry made only of dots never matches.
			string d = domain.ToLower().TrimStart('.');
			if (d.Length == 0)
				return false;

			// Matches the domain itself or any subdomain ending in a dot plus the domain.
			// "api.example.com" matches "example.com", but a host that only shares the trailing
			// letters does not.
			return name == d || name.EndsWith("." + d, StringComparison.Ordinal);
		}

		private void OnAppSettingsUpdated(object caller, IAppEvent appEvent)
		{
			try
			{
				LogMessage(LogMessageType.Information, "KnownEntititesManager::OnAppSettingsUpdated() - Processing updated application settings...");

				// The raw ApplicationSettings inside the updated container is used; a missing
				// event, payload or settings value leaves the entities unchanged.
				var settings = appEvent?.GetEventData<RemoteAppSettingsUpdatedEventData>()?.UpdatedSettings?.CurrentSettings;
				if (settings == null)
				{
					LogMessage(LogMessageType.Verbose, "KnownEntititesManager::OnAppSettingsUpdated() - No event data was found. Returning...");
					return;
				}

				UpdateEntities(settings);
			}
			catch (Exception e)
			{
				LogMessage(LogMessageType.Error, "KnownEntititesManager::OnAppSettingsUpdated() - Exception caught!", e);
			}
		}
	}

	/// <summary>
	/// Holds the KnownEntities part of the last update; both properties are null until
	/// UpdateEntities assigns them.
	/// </summary>
	public class KnownEntitySettings: IKnownEntitySettings
	{
		public Dictionary<string, string> Entities
		{
			get; set;
		}

		public List<string> Domains
		{
			get; set;
		}
	}
}

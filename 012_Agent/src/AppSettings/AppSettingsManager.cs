/*
 * Fetches application settings from the remote settings service, saves each remote copy to a JSON
 * collection in the database, and announces every change as a RemoteAppSettingsUpdated event. The
 * event carries both the previous and the new settings container. When the remote fetch fails,
 * UpdateAppSettings falls back to the saved copy, or it waits on a background retry loop with
 * growing delays. CancelPendingTasks stops that loop by clearing a shared flag and waking the
 * wait.
 */
using Elsavex.Front.SDK.Model;
using System;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using Agent.AppEvents.Events;
using Elsavex.Front.SDK.Services;
using Elsavex.Front.SDK.Helpers;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;

namespace Agent.AppSettings
{
	public class AppSettingsManager : MessageLogSource
	{
		private SettingsService _settingsService;
		private IDBPersist _persistence;
		private Agent.AppEvents.IAppEventDistributor _events;
		private AppSettingsContainer _settingsContainer;

		/// <summary>
		/// Serializes swaps of the settings container with database access, so the previous and
		/// updated containers in an event form a consistent pair.
		/// </summary>
		private object _lock = new object();
		private ReaderWriterLockSlim _rwl = new(LockRecursionPolicy.SupportsRecursion);
		/// <summary>
		/// The retry loop sleeps on this event; CancelPendingTasks sets it to cut a pending wait
		/// short.
		/// </summary>
		private AutoResetEvent _autoEvent = new AutoResetEvent(false);
		private volatile bool _isActive = true;

		private static readonly string AppsettingsDbCollectionName = "Elsavex_RemoteAppSettings";

		public AppSettingsManager(SettingsService settingsService, Agent.AppEvents.IAppEventDistributor events, IDBPersist db, IMessageLog log) : base(log)
		{
			_settingsService = settingsService;
			_persistence = db;
			_events = events;
		}

		public AppSettingsContainer AppSettings
		{
			get
			{
				// Null until Restore or the first successful update.
				return _settingsContainer;
			}
		}

		public void CancelPendingTasks()
		{
			_isActive = false;
			// Setting the event after clearing the flag makes a waiting retry finish its current
			// attempt and then leave the loop without applying the result.
			_autoEvent.Set();
		}

		/// <summary>
		/// Retrieve and apply Elsavex app settings from remote.
		/// </summary>
		/// <param name="channel">The release channel from which settings should be retrieved. Use null to get from default (stable) release channel.</param>
		/// <param name="keepTrying">Set as true to run an infinitely retrying task when app settings cannot be retrieved from app settings.</param>
		public async Task UpdateAppSettings(string channel, bool keepTrying)
		{
			try
			{
				// Set active flag and event
				bool fromPersistence = false;
				Task retry = null;

				// Re-arms the retry machinery after an earlier CancelPendingTasks.
				_isActive = true;

				// Get settings
				ApplicationSettings settings = await GetAppSettings(channel);

				// Main thread retry policy
				if(settings == null)
				{
					LogMessage(LogMessageType.Warning, "AppSettingsManager::UpdateAppSettings() - Cannot get app settings from Front. Creating retry task...");

					// Create retry task
					retry = GetAppSettingsRetryTask(channel);

					// Check persistence
					ApplicationSettings persist = GetPersistedAppSettings();
					if (persist == null)
					{
						// Nothing can be found at all. Allow or throw exception.
						LogMessage(LogMessageType.Warning, "AppSettingsManager::UpdateAppSettings() - Cannot get Front settings and no persisted settings are available.");
						if (keepTrying)
						{
							LogMessage(LogMessageType.Information, "AppSettingsManager::UpdateAppSettings() - Awaiting retry task...");

							// Start retry and await result
							retry.Start();
							await retry;
							// The awaited task has already applied any settings it found, and
							// clearing it keeps it from being started a second time below.
							retry = null;
						}
						else
						{
                            throw new Exception("AppSettingsManager::UpdateAppSettings() - No app settings are available from Front and no persisted settings are available. Cannot proceed as retry setting is false.");
						}
					}
					else
					{
						LogMessage(LogMessageType.Verbose, "AppSettingsManager::UpdateAppSettings() - Cannot get Front settings. Using persisted values.");
						settings = persist;
						// Saved values are applied but not stored again.
						fromPersistence = true;
					}
				}

				if (settings != null)
				{
					// Set settings and fire event
					OnSettingsUpdated(settings, fromPersistence);
				}

				// Start retry if desired
				if (keepTrying && retry != null)
				{
					LogMessage(LogMessageType.Information, "AppSettingsManager - Starting retry task for Front settings...");
					retry.Start();
				}
			}
			catch (Exception e)
			{
				LogMessage(LogMessageType.Error, "AppSettingsManager::UpdateAppSettings() - Unexpected exception!", e);
				throw;
			}
		}

		/// <summary>
		/// Gets a task that retries Elsavex app settings retrieval until successful.
		/// </summary>
		private Task GetAppSettingsRetryTask(string channel)
		{
			// Create task
			return new Task(() => {
				try
				{
					LogMessage(LogMessageType.Information, "AppSettingsManager - Update settings retry task is running...");

					// Holds settings if found
					ApplicationSettings settings = null;
					int retryCount = 1;
					while (settings == null && _isActive)
					{
						LogMessage(LogMessageType.Information, "AppSettingsManager - Retrying GetAppSettings()...");
						// The wait grows quadratically, 1, 4, 9 and 16 seconds and so on, with no
						// upper bound; the loop ends only on success or cancellation.
						_autoEvent.WaitOne(TimeSpan.FromSeconds(retryCount * retryCount));

						// Retry in background
						settings = GetAppSettings(channel).Result;

						retryCount++;
					}

					// Set settings and fire event
					if(settings != null && _isActive)
					{
						OnSettingsUpdated(settings, false);
					}
				}
				catch (Exception e)
				{
					LogMessage(LogMessageType.Error, "AppSettingsManager - Unexpected exception in update settings retry task.", e);
				}
			}
			);
		}

		private void OnSettingsUpdated(ApplicationSettings settings, bool fromPersistence)
		{
			// Only store remotely retrieved settings
			if (!fromPersistence)
			{
				LogMessage(LogMessageType.Critical, "AppSettingsManager - App settings have been updated.");
				StoreAppSettings(settings);
			}
			else
			{
				LogMessage(LogMessageType.Verbose, "AppSettingsManager - App settings have updated from persisted settings.");
			}

			// Fire triggers
			RemoteAppSettingsUpdatedEventData data = new RemoteAppSettingsUpdatedEventData();
			
			lock (_lock)
			{
				// The previous container is captured under the same lock as the swap, so two
				// concurrent updates cannot report the same predecessor.
				data.PreviousSettings = _settingsContainer;
				data.UpdatedSettings = _settingsContainer = new AppSettingsContainer(settings, fromPersistence);
			}
			// The event is fired outside the lock, so handlers that read AppSettings do not run
			// while it is held.
			_events.FireEvent(this, new RemoteAppSettingsUpdatedEvent(data));
		}

		public async Task<ApplicationSettings> GetAppSettings(string channel)
		{
			try
			{
				LogMessage(LogMessageType.Information, "AppSettingsManager::GetAppSettings(SettingsService) - Retrieving remote app settings from Front.");
				return await _settingsService.GetApplicationSettings(channel);

			}
			catch (Exception ex)
			{
				LogMessage(LogMessageType.Error, "AppSettingsManager::GetAppSettings(SettingsService) - Failed to get remote app settings from Front.", ex);
			}

			// Callers treat null as a failed fetch.
			return null;
		}

		private void StoreAppSettings(ApplicationSettings settings)
		{
			try
			{
				lock (_lock)
				{
					// Purging before storing keeps a single saved copy, and a failure is logged
					// but not rethrown.
					_persistence.PurgeJSONRecords<ApplicationSettings>(AppsettingsDbCollectionName);
					_persistence.StoreJSONRecord(settings, AppsettingsDbCollectionName);
				}
			}
			catch (Exception ex)
			{
				LogMessage(LogMessageType.Error, "AppSettingsManager::StoreAppSettings() - " + ex.Message, ex);
			}
		}

		private ApplicationSettings GetPersistedAppSettings()
		{
			try
			{
				lock (_lock)
				{
					return _persistence.FindMaxJSONRecordType<ApplicationSettings>(AppsettingsDbCollectionName);
				}
			}
			catch (Exception ex)
			{
				LogMessage(LogMessageType.Error, "AppSettingsManager::GetPersistedAppSettings() - Unexpected exception.", ex);
				throw;
			}
		}

		public void Restore()
		{
			try
			{
				// The saved settings are wrapped and marked as coming from persistence, and no
				// event is fired. Database errors are rethrown.
				_settingsContainer = new AppSettingsContainer(GetPersistedAppSettings(), true);
			}
			catch (Exception ex)
			{
                LogMessage(LogMessageType.Error, "AppSettingsManager::Restore() - Unexpected exception.", ex);
				throw;
			}
		}
	}

	/// <summary>
	/// Exception type with the three standard constructors.
	/// </summary>
	public class AppSettingsNullException : Exception
	{
		public AppSettingsNullException() : base()
		{ }

		public AppSettingsNullException(string message) : base(message)
		{ }

		public AppSettingsNullException(string message, Exception innerException) : base(message, innerException)
		{ }
	}

}

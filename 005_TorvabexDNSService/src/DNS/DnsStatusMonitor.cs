/*
 * Probes the configured primary DNS server, then the secondary, on a timer and raises
 * DnsStatusChanged only when reachability flips. Start stores the settings and arms the timer.
 * Each tick disarms the timer, runs the probe on the thread pool, and re-arms it afterwards only
 * if the monitor is still started. Settings are replaced under a reader-writer lock, and the probe
 * copies them under the same lock. Stop disarms the timer, and Dispose stops and then disposes it.
 */
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Threading;
using Torvabex.DNS.Lib.Net.Dns;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;
using Torvabex.DNS.Service.SDK.Model;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Torvabex.DNS.Service.DNS
{
    internal class DnsStatusMonitor : MessageLogSource, IDisposable
    {
        /// <summary>
        /// Timer.Change reads this as milliseconds, so the interval is 3000 ms; the start-up log
        /// divides by 1000 and reports 3 seconds.
        /// </summary>
        private const int DNS_STATUS_CHECK_SECONDS = 3000;
        private Timer _statusCheckTimer;
        private DnsSettings _dnsSettings;
        /// <summary>
        /// Starts false, so a first successful probe raises DnsStatusChanged(true), while a first
        /// failing probe raises nothing.
        /// </summary>
        private volatile bool _dnsAvailable = false;
        private volatile bool _started = false;
        private IMessageLog _logger;
        private ReaderWriterLockSlim _rwl = new ReaderWriterLockSlim(
                LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// The empty default handler means Invoke never meets a null delegate, even with no
        /// subscribers.
        /// </summary>
        public event EventHandler<bool> DnsStatusChanged = (a, b) => { };

        public DnsStatusMonitor(IMessageLog log) : base(log)
        {
            // Created with no due time, so no tick fires until StartTimer arms it.
            this._statusCheckTimer = new System.Threading.Timer(StatusCheckTimerCallback);
        }

        public bool DnsAvailable => this._dnsAvailable;

        private bool _isDisposed;
        public bool Disposed => this._isDisposed;
        public bool Started => this._started;

        public void Start(DnsSettings dnsSettings)
        {
            // Throws before any state changes, so a rejected call leaves the settings and timer as
            // they were.
            if (dnsSettings == null)
            {
                throw new ArgumentNullException($"{nameof(DnsStatusMonitor)}::{nameof(Start)}() - The {nameof(DnsSettings)} param is required");
            }
            // The settings are stored before the timer is armed, so the first tick never reads a
            // null _dnsSettings.
            UpdateSettings(dnsSettings);
            StartTimer();
        }
        public void Stop()
        {
            StopTimer();
        }
        public void UpdateSettings(DnsSettings dnsSettings)
        {
            using (new SingleWrite(this._rwl))
            {
                this._dnsSettings = dnsSettings;
            }
        }        

        private void StatusCheckTimerCallback(object state)
        {
            lock (this)
            {
                // Disarms the timer for the length of the probe, under the same lock that
                // StartTimer, StopTimer and RestartTimerIfRunning use.
                this._statusCheckTimer.Change(-1, -1); 
            }

            // CheckDnsStatus catches its own exceptions, so RestartTimerIfRunning runs even after
            // a failed probe.
            Task.Run(async () =>
            {
                await CheckDnsStatus();
                RestartTimerIfRunning();
            });
        }

        private void StartTimer()
        {
            lock (this)
            {
                // A repeated Start does not re-arm the timer, but the settings passed to it have
                // already been applied.
                if (this._started)
                {
                    return;
                }
                this.LogMessage(LogMessageType.Info,
                $"{nameof(DnsStatusMonitor)}::{nameof(StartTimer)}() - " +
                $"Checking for external DNS Changes every {DNS_STATUS_CHECK_SECONDS / 1000} seconds.");

                this._started = true;
                this._statusCheckTimer.Change(DNS_STATUS_CHECK_SECONDS, DNS_STATUS_CHECK_SECONDS);
            }
        }
        private void StopTimer()
        {
            lock (this)
            {
                this._started = false;
                this._statusCheckTimer.Change(-1, -1);
                this.LogMessage(LogMessageType.Info, $"{nameof(DnsStatusMonitor)}::{nameof(StopTimer)}() - Stopped checking for external DNS Changes.");
            }
        }
        /// <summary>
        /// If Stop ran while a probe was in flight, _started is false and the timer stays disarmed.
        /// </summary>
        private void RestartTimerIfRunning()
        {
            lock(this)
            {
                if(this._started)
                {
                    this._statusCheckTimer.Change(DNS_STATUS_CHECK_SECONDS, DNS_STATUS_CHECK_SECONDS);
                }
            }
        }


        private async Task CheckDnsStatus()
        {
            try
            {
                bool isAvailable = false;
                string primaryDns = String.Empty;
                string secondaryDns = String.Empty;
                bool useHttps;
                // Copying all three values under one read lock keeps a concurrent UpdateSettings
                // from mixing old and new settings within one probe.
                using (new SingleRead(this._rwl))
                {
                    primaryDns = _dnsSettings.PrimaryDNS;
                    secondaryDns = _dnsSettings.SecondaryDNS;
                    useHttps = _dnsSettings.UseHttps;
                }
                // The secondary server is tried only when the primary fails; for example, primary
                // down and secondary up still yields available = true.
                var test = await TestDnsServer(primaryDns, useHttps);
                if (!test)
                {
                    test = await TestDnsServer(secondaryDns, useHttps);
                }

                isAvailable = test;

                // Logging and the event happen only on a transition, not on every tick.
                if (isAvailable != this._dnsAvailable)
                {
                    LogMessage(LogMessageType.Info,
                        $"{nameof(DnsStatusMonitor)}::CheckDnsStatus() - " +
                        $"Local resolver status has changed to 'reachable:{isAvailable}'.");
                    this._dnsAvailable = isAvailable;
                    this.DnsStatusChanged.Invoke(this, isAvailable);
                }
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Error, $"DnsStatusMonitor::CheckDnsStatus()", e);
            }
        }
        /// <summary>
        /// Any exception from creating the client or resolving an A record for queryName counts as
        /// unreachable; only a completed resolve returns true.
        /// </summary>
        private async Task<bool> TestDnsServer(string ip, bool useHttps, string queryName = "microsoft.com") 
        {
            try
            {
                var test = Torvabex.DNS.Lib.Net.Dns.DnsClient.Create(ip, useHttps);
                await test.ResolveAsync(
                    new DnsQuestionRecord(queryName, DnsResourceRecordType.A, DnsClass.IN, true),
                    default);

                return true;
            }
            catch
            {
            }
            return false;
        }


        /// <summary>
        /// Only the disposing path releases the timer; the flag makes repeated Dispose calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._isDisposed)
            {

                if (disposing)
                {
                    this.Stop();
                    this._statusCheckTimer.Dispose();
                }

                this._isDisposed = true;
            }
        }
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }

}

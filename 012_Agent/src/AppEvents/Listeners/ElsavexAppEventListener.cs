/*
 * Serves as the base for the agent's event listeners, with App as the environment type. Its
 * properties reach services through the AppController held by the environment, so they work only
 * after Initialize has set EventEnvironment. Paired logging helpers write info, warning and error
 * lines prefixed with a handler name.
 */
using Agent.Controllers;
using Agent.Deceptors;
using Agent.ServiceCommands;
using Agent.Services;
using Torvabex.Client.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using Elsavex.Front.SDK;

namespace Agent.AppEvents.Listeners
{
    public class ElsavexAppEventListener : AppEventListener<App>
    {
        public AppController AppController => EventEnvironment.AppController;
        public ServiceCommandDistributor<App> ServiceCommands => AppController.Commands;
        /// <summary>
        /// Scans and CommController return null instead of throwing when AppController is null.
        /// </summary>
        public ScanMan Scans => AppController?.ScanMan;
        public CommController CommController => AppController?.CommController;
        public DnsServiceProxy DnsServiceProxy => AppController?.CommController.DnsServiceProxy;
        protected DeceptorDetector Deceptors => AppController?.DeceptorDetector;
        protected FrontClient Front => AppController?.Front;
        protected IAppEventDistributor Events => AppController?.AppEvents;

        /// <summary>
        /// With CallerMemberName, the compiler fills handlerName with the calling method's name,
        /// for example OnAgentPaused. The string overload below takes the name explicitly, which is
        /// how the listeners pass their class name.
        /// </summary>
        protected void LogEvent(IAppEvent appEvent, [CallerMemberName] string handlerName = null)
        {
            LogMessage(LogMessageType.Info, $"{handlerName} - " +
                $"Processing event '{appEvent.EventType}'");
        }

        protected void LogEvent(string handlerName, IAppEvent appEvent)
        {
            LogMessage(LogMessageType.Info, $"{handlerName} - " +
                $"Processing event '{appEvent.EventType}'");
        }

        protected void LogNullEventData(IAppEvent appEvent, [CallerMemberName] string handlerName = null)
        {
            LogMessage(LogMessageType.Warning, $"{handlerName} - " +
                $"The event data for {appEvent.EventType} is null or the type could not be identified.");
        }

        protected void LogNullEventData(string handlerName, IAppEvent appEvent)
        {
            LogMessage(LogMessageType.Warning, $"{handlerName} - " +
                $"The event data for {appEvent.EventType} is null or the type could not be identified.");
        }


        /// <summary>
        /// The exception goes to the log with the message, so its details are recorded alongside
        /// the error line.
        /// </summary>
        protected void LogUnexpectedException(string handlerName, IAppEvent appEvent, Exception ex)
        {
            LogMessage(LogMessageType.Error, $"{handlerName}  - Exception caught processing event '{appEvent.EventType}'.", ex);
        }
    }
}

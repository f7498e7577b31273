using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Agent.AppEvents.Listeners
{
    // Base class for a listener that can have factories registered -- used when multiple derived types from a single event source can be created
    public class AppEventListener<ENVIRONMENT> : IAutogenous
    {
        /// <summary>
        /// Instantiate this type and all registered dependent types and then subscribe all event handlers to the distributor collection
        /// The environment propertyh must be set before subscribing to events
        /// </summary>
        public static void Initialize(ENVIRONMENT environment, IAppEventDistributor events, IMessageLog log)
        {
            // Creates a fresh instance per factory on every call. Log and EventEnvironment are set
            // before RegisterEventHandlers because the handlers rely on both.
            _factories.ForEach(factory =>
            {
                var sub = factory();
                sub.Log = log;
                sub.EventEnvironment = environment;
                sub.RegisterEventHandlers(events);
            });
        }

        protected static void AddFactory<DERIVED>()
            where DERIVED : AppEventListener<ENVIRONMENT>
        {
            // The derived type needs a public parameterless constructor for
            // Activator.CreateInstance.
            _factories.Add(() => { return (AppEventListener<ENVIRONMENT>)Activator.CreateInstance(typeof(DERIVED)); });
        }

        /// <summary>
        /// Static per closed generic type, so each ENVIRONMENT has its own factory list.
        /// </summary>
        static List<Func<AppEventListener<ENVIRONMENT>>> _factories = new List<Func<AppEventListener<ENVIRONMENT>>>();
        
        public ENVIRONMENT EventEnvironment { get; protected set; }
        protected virtual void RegisterEventHandlers(IAppEventDistributor events) { }

        protected IMessageLog Log { get; private set; }

        protected void LogMessage(LogMessageType messageType, string message, Exception ex = null)
        {
            Log.LogMessage(this, messageType, message, ex);
        }
    }
}

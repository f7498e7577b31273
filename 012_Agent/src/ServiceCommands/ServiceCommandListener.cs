using Agent;
using Agent.AppEvents;
using Agent.Controllers;
using Agent.ServiceCommands.Commands;
using Agent.State;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using Elsavex.Front.SDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Agent.Services;

namespace Agent.ServiceCommands
{
    /// <summary>
    /// Service Command Listener.  This class has a protected "static factory" method
    /// and static IAutogenous method for initialization.  A derived class should
    /// call AddFactory at application setup, then any service command handlers may
    /// be registered and run after the ServiceCommand Listener Manager is 
    /// initialized.
    /// 
    /// The Listener Manager is initialized via Initialize(...)
    /// </summary>
    public class ServiceCommandListener<ENVIRONMENT> : IAutogenous
    {
        /// <summary>
        /// Static list of factories.  Derived objects are added to
        /// the factory class via AddFactory
        /// </summary>
        static List<Func<ServiceCommandListener<ENVIRONMENT>>> _factories =
            new(); 
        
        /// <summary>
        /// DERIVED needs a public parameterless constructor and must derive from this listener
        /// type, otherwise the factory throws when Initialize runs.
        /// </summary>
        protected static void AddFactory<DERIVED>() 

        {
            // Only the factory is stored; instances are created later, one per Initialize call.
            _factories.Add(() =>
                (ServiceCommandListener<ENVIRONMENT>)Activator.CreateInstance(typeof(DERIVED))!);
        }


        /// <summary>
        /// Initialize the Service Command Listeners and the registered
        /// commands from the derived class.
        /// </summary>
        public static void Initialize(ENVIRONMENT environment, 
            IServiceCommandDistributor commands, IMessageLog log)
        {
            // Calling Initialize again creates a second set of listeners that subscribe again, so
            // each command would be handled twice.
            _factories.ForEach(factory =>
            {
                var clm = factory();
                // Log and environment are set before RegisterEventHandlers so handlers can use
                // them as soon as they are subscribed.
                clm.Log = log;
                clm.CommandEnvironment = environment;

                //  Subscribe to service commands that concern us
                clm.RegisterEventHandlers(commands);
            });
        }

        /// <summary>
        /// ServiceCommandListener environment. 
        /// </summary>
        public ENVIRONMENT CommandEnvironment { get; protected set; }

        protected IMessageLog Log { get; private set; }

        /// <summary>
        /// Derived objects implement this method to register event handlers
        /// with the distributor.
        /// </summary>
        /// <param name="commands"></param>
        protected virtual void RegisterEventHandlers(IServiceCommandDistributor commands)
        {
        }
    }

    public class ElsavexServiceCommandListener : ServiceCommandListener<Agent.App>
    {
        /// <summary>
        /// CommandEnvironment is assigned only in Initialize, so these accessors are valid only
        /// after that call.
        /// </summary>
        public AppController AppController => CommandEnvironment.AppController;
        public FrontClient Front => AppController?.Front;
        public CommController Comm => AppController?.CommController;
        public IAppEventDistributor Events => AppController?.AppEvents;
        public Agent.ClientUpdate.ClientUpdateManager UpdateManager => AppController?.ClientUpdateManager;
        public AgentStateManager StateManager => CommandEnvironment.StateManager;
        /// <summary>
        /// Unlike the accessors above this one does not use null-conditional access and throws if
        /// AppController is null.
        /// </summary>
        public ScanMan ScanMan => CommandEnvironment.AppController.ScanMan;

        protected void LogCommand(ServiceCommand command)
        {
            LogMessage(LogMessageType.Info, $"Command handler called for {command.CommandId}");
        }

        protected void LogCommand(ServiceCommand command, string message)
        {
            LogMessage(LogMessageType.Info, $"Command handler called for {command.CommandId}. " +
                $"Message: {message}");
        }

        protected void LogMessage(LogMessageType info, string message, Exception? ex = null)
        {
            Log.LogMessage(this, info, message, ex);
        }

        protected void LogException(ServiceCommand command, Exception ex)
        {
            LogMessage(LogMessageType.Error, $"Command handler called for {command.CommandId} threw an exception", ex);
        }
    }
}

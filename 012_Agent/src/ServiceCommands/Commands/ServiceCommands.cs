using System;
using Agent.WebMessaging.Messages.MessagePayloads;
using Torvabex.Client.Common;
using Torvabex.Client.Common.DHQ;

namespace Agent.ServiceCommands.Commands
{
    /// <summary>
    /// Generic Base Service Command class.  All Service Commands derive from
    /// this base class.  The base class may be used if there are no associated
    /// command args with the command.
    /// </summary>
    public class ServiceCommand
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ServiceCommand()
        {
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Constructor with specifying command Id
        /// </summary>
        /// <param name="eventType"></param>
        public ServiceCommand(ServiceCommandId eventType) : this()
        {
            CommandId = eventType;
        }

        /// <summary>
        /// The identity of the command.
        /// </summary>
        public ServiceCommandId CommandId { get; set; }

        /// <summary>
        /// Timestamp.  Timestamp will automatically generate
        /// a UTC timestamp at instantiation and timestamp
        /// at deserialization.
        /// 
        /// May be changed
        /// </summary>
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Attempts to extract the CommandArgs as the specified type
        /// </summary>
        /// <typeparam name="TYPE"></typeparam>
        /// <returns>default(TYPE) or CommandArgs as TYPE</returns>
        public TYPE? GetCommandArgs<TYPE>()
        {
            // Only matches when the runtime type is ServiceCommand of exactly TYPE or a subclass;
            // args of a different TYPE return default.
            if (this is ServiceCommand<TYPE> command)
                return command.CommandArgs;

            return default;
        }
    }

    /// <summary>
    /// Generic Service Command with Command Args
    /// </summary>
    /// <typeparam name="TYPE"></typeparam>
    public class ServiceCommand<TYPE> : ServiceCommand
    {
        public ServiceCommand(ServiceCommandId type) : 
            base(type)
        {
        }

        public ServiceCommand(ServiceCommandId type, TYPE data) : base(type)
        {
            CommandArgs = data;
        }

        /// <summary>
        /// Same as the other overload with parameters swapped.
        /// </summary>
        public ServiceCommand(TYPE data, ServiceCommandId type) : base(type)
        {
            CommandArgs = data;
        }

        /// <summary>
        /// May be null even on a typed command created with the id-only constructor.
        /// </summary>
        public TYPE? CommandArgs { get; set; }
    }

    /// <summary>
    /// Service Command to Show ExPop Pop Up
    /// </summary>
    public class ShowExPopUpCommand : ServiceCommand<ExPopShowPayload>
    {
        public ShowExPopUpCommand() : base(ServiceCommandId.ShowExPopUp)
        {
        }

        public ShowExPopUpCommand(ExPopShowPayload args) : base(ServiceCommandId.ShowExPopUp, args)
        {
        }
    }

    /// <summary>
    /// Service Command to ShowSplash Page
    /// </summary>
    public class ShowSplashCommand : ServiceCommand
    {
        public ShowSplashCommand() : base(ServiceCommandId.ShowSplash)
        {
        }
    }

    /// <summary>
    /// Service Command to Show UI
    /// </summary>
    public class ShowUICommand : ServiceCommand<Agent.WebMessaging.Messages.ShowUIMessagePayload>
    {
        public ShowUICommand() : base(ServiceCommandId.ShowUI) { }
        public ShowUICommand(Agent.WebMessaging.Messages.ShowUIMessagePayload args) : base(ServiceCommandId.ShowUI, args) { }
        public ShowUICommand(string reason, bool loginUser, Browsers preferredBrowser) : base(ServiceCommandId.ShowUI)
        {
            this.CommandArgs = new WebMessaging.Messages.ShowUIMessagePayload()
            {
                Reason = reason,
                LoginUser = loginUser,
                PreferredBrowser = preferredBrowser
            };
        }
    }
}

/*
 * Base class for the agent's message handlers. It exposes the parts of the running agent that
 * handlers need, all reached through MessageEnvironment and its AppController. It also provides
 * shared helpers for logging received messages and exceptions and for building error responses.
 */
using System;
using Agent.BlockedURLs;
using Agent.ServiceCommands;
using Agent.State;
using Agent.UserAgent;
using Torvabex.Client.Common.Extensions;
using Torvabex.DNS.Service.SDK.Messages;
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK;
using LanraVik.One.MessageLib;
using Agent.Controllers;
using Agent.Deceptors;
using Agent.Deceptors.BlockedProcesses;
using Agent.Services;

namespace Agent.Messaging.MessageHandlers
{
    public class ElsavexAgentMessageHandler
        : WSMessageHandler<App>
    {
        #region Protected Properties for easy access to message handeling environment

        /// <summary>
        /// Every property below reads through MessageEnvironment on each access and caches nothing,
        /// so a handler always sees the controller's current objects.
        /// </summary>
        protected AppController AppController
        {
            get
            {
                return MessageEnvironment.AppController;
            }
        }

        protected ScanMan ScanMan
        {
            get
            {
                return MessageEnvironment.AppController.ScanMan;
            }
        }

        protected CommController Comm
        {
            get
            {
                return MessageEnvironment.AppController.CommController;
            }
        }

        protected IServiceCommandDistributor ServiceCommands
        {
            get
            {
                return MessageEnvironment.AppController.Commands;
            }
        }

        protected BlockedUrlManager BlockedUrls
        {
            get
            {
                return MessageEnvironment.AppController.BlockedUrls;
            }
        }

        /// <summary>
        /// Reached through the AppController property above, so it resolves from the same
        /// MessageEnvironment.AppController as the others.
        /// </summary>
        protected DeceptorDetector DeceptorDetector
        {
            get
            {
                return this.AppController.DeceptorDetector;
            }
        }

        protected BlockedProcessManager BlockedProcesses
        {
            get
            {
                return this.AppController.DeceptorDetector.BlockedProcesses;
            }
        }

        protected FrontClient Front
        {
            get
            {
                return AppController.Front;
            }
        }

        protected AgentStateManager StateManager
        {
            get
            {
                return MessageEnvironment.StateManager;
            }
        }

        /// <summary>
        /// Null when Comm is null or when its UserAgentProxy is null; callers must check before
        /// use.
        /// </summary>
        protected UserAgentProxy? UserAgentProxy
        {
            get
            {
                return Comm?.UserAgentProxy;
            }
        }
        #endregion

        /// <summary>
        /// Logs the exception first and then builds the same error response that
        /// GetExceptionErrorMessageResponse gives. Handlers that call that method directly skip
        /// this log entry.
        /// </summary>
        protected WSWebSocketErrorMessage ReportExceptionAndGetResponse(WSMessage message, Exception ex)
        {
            ReportHandlerException(message, ex);

            return GetExceptionErrorMessageResponse(message, ex);
        }

        protected void ReportHandlerException(WSMessage message, Exception ex)
        {
            // The message is interpolated through its string form, not its MessageType.
            var desc = $"Exception caught in message handler for WSMessage type '{message}'!";

            Logger.LogError(this, desc, ex);
        }

        /// <summary>
        /// GetType() gives the runtime type, so a derived handler logs under its own class name,
        /// for example "BlockedUrlsMessageHandler".
        /// </summary>
        protected void LogMessageReceived(WSMessage message)
        {
            LogMessageReceived(GetType().Name, message);
        }

        protected void LogMessageReceived(string messangeHandlerName, WSMessage message)
        {
            Logger.LogVerbose(this, $"{messangeHandlerName} - {message.MessageType} message received.", null);
        }

        protected void LogException(WSMessage message, Exception ex)
        {
            LogException(GetType().Name, message, ex);
        }

        /// <summary>
        /// Passing a string rather than a WSMessage selects this overload, which logs the text as
        /// given without a handler-name prefix.
        /// </summary>
        protected void LogException(string message, Exception ex)
        {
            Logger.LogException(this, message, ex);
        }

        protected void LogException(string messangeHandlerName, WSMessage message, Exception ex)
        {
            Logger.LogException(this, $"{messangeHandlerName} - {message.MessageType}", ex);
        }
    }
}

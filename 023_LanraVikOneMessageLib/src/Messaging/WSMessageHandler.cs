/*
 * Base for message handler classes. The non-generic part offers result helpers, builders for error
 * responses that embed the offending message as JSON, and SendToCaller, which replies through a
 * ConnectionContext. The generic part keeps one static list of factories per environment TYPE,
 * filled by derived handlers through AddFactory. CreateHandlers instantiates each handler, gives
 * it the logger and environment, and then has it subscribe its callbacks with the registrar.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using Newtonsoft.Json;
using LanraVik.One.MessageLib.Contexts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanraVik.One.MessageLib.Messaging
{
    public class WSMessageHandler : IWSMessageHandler, IAutogenous
    {
        /// <summary>
        /// These helpers pair a dispatch result type with an optional response message.
        /// </summary>
        public static MessageCallbackResult Continue( WSMessage response = null )
        {
            return new MessageCallbackResult( MessageCallbackResult.MessageResultType.Continue )
            { 
                MessageResponse = response
            };
        }

        public static MessageCallbackResult Close( WSMessage response = null )
        {
            return new MessageCallbackResult( MessageCallbackResult.MessageResultType.Close )
            {
                MessageResponse = response
            };
        }

        public static MessageCallbackResult ContinueThenClose( WSMessage response = null )
        {
            return new MessageCallbackResult( MessageCallbackResult.MessageResultType.ContinueThenClose )
            {
                MessageResponse = response
            };
        }

        /// <summary>
        /// Builds a BAD_MESSAGE_FORMAT error. Any extra text is appended after the fixed sentence
        /// with a space.
        /// </summary>
        public static WSWebSocketErrorMessage GetNoPayloadFoundMessageResponse( WSMessage originalMessage, string addditionalErrorMessage = null)
        {
            return new WSWebSocketErrorMessage()
            {
                Payload = new WSWebSocketErrorMessagePayload()
                {
                    ErrorMessage = string.IsNullOrEmpty(addditionalErrorMessage) ? "No payload was found, or the format could not be parsed." : ("No payload was found, or the format could not be parsed. " + addditionalErrorMessage),
                    ErrorType = WSErrorType.BAD_MESSAGE_FORMAT,
                    OriginalRequestType = originalMessage.MessageType,
                    OriginalMessageContent = originalMessage.ToJSON()
                }
            };
        }

        public static WSWebSocketErrorMessage GetExceptionErrorMessageResponse(WSMessage originalMessage, Exception e )
        {
            // Unwinds to the innermost exception. For example, an exception wrapping one that
            // wraps an ArgumentException reports the ArgumentException's message and stack trace.
            while( e.InnerException != null)
            {
                e = e.InnerException;
            }

            // The message and stack trace are put into ErrorMessage as a small JSON object string.
            var errorObj = new
            {
                ExceptionMessage = e.Message,
                StackTrace = e.StackTrace
            };

            return new WSWebSocketErrorMessage()
            {
                Payload = new WSWebSocketErrorMessagePayload()
                {
                    ErrorMessage = JsonConvert.SerializeObject(errorObj),
                    ErrorType = WSErrorType.INTERNAL_ERROR,
                    OriginalRequestType = originalMessage.MessageType,
                    OriginalMessageContent = originalMessage.ToJSON()
                }
            };
        }


        /// <summary>
        /// Like the other builders here, this does not copy the original MessageToken, unlike the
        /// WSWebSocketErrorMessage constructor that takes the original message.
        /// </summary>
        public static WSWebSocketErrorMessage GetErrorMessageResponse(WSErrorType error, string errorMessage, WSMessage originalMessage )
        {
            return new WSWebSocketErrorMessage()
            {
                Payload = new WSWebSocketErrorMessagePayload()
                {
                    ErrorMessage = errorMessage,
                    ErrorType = error,
                    OriginalRequestType = originalMessage.MessageType,
                    OriginalMessageContent = originalMessage.ToJSON()
                }
            };
        }


        /// <summary>
        /// Returns true whenever the caller is a ConnectionContext and the send completes without
        /// throwing, whatever bool the send itself returned. Returns false for any other caller
        /// type or on an exception, which is swallowed.
        /// </summary>
        protected async Task<bool> SendToCaller(WSMessage message, object caller ) 
        {
            try
            {
                if (caller is ConnectionContext)
                {
                    await (caller as ConnectionContext).SendMessageAsync( message );
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch( Exception )
            {
                return false;
            }
        }
     }

    public class WSMessageHandler<TYPE> : WSMessageHandler
    {
        /// <summary>
        /// Static in a generic class, so each environment TYPE has its own factory list.
        /// </summary>
        protected static List<Func<WSMessageHandler<TYPE>>> _factories = new List<Func<WSMessageHandler<TYPE>>>();

        /// <summary>
        /// DERIVED must derive from WSMessageHandler&lt;TYPE&gt; and have a parameterless
        /// constructor, or creation fails later inside CreateHandlers. Each call adds an entry, so
        /// adding the same DERIVED twice creates two handlers.
        /// </summary>
        protected static void AddFactory<DERIVED>()
        {
            Func<WSMessageHandler<TYPE>> func = () =>
            {
                return (WSMessageHandler<TYPE>)Activator.CreateInstance(typeof(DERIVED));
            };

            _factories.Add(func);
        }

        public static List<IWSMessageHandler> CreateHandlers(TYPE environment, IMessageHandlerRegistrar registrar, IClientMessageLog logger)
        {
            List<IWSMessageHandler> results = new List<IWSMessageHandler>();

            _factories.ForEach(func =>
            {
                // The logger and environment are set before MessageSubscribe, so callbacks
                // subscribed there can already use them.
                var handler = func();
                handler.Logger = logger;
                handler.MessageEnvironment = environment;
                handler.MessageSubscribe(registrar);
                results.Add(handler);
            });

            return results;
        }

        /// <summary>
        /// Set only by CreateHandlers, so a handler constructed any other way has a null Logger.
        /// </summary>
        protected IClientMessageLog Logger { get; private set; }

        public TYPE MessageEnvironment { get; set; } 

        /// <summary>
        /// Derived message handlers must override this method. This is usually done by calling the 
        /// base command like this: "base.MessageSubscribe( WSMessageType.SOME_MESSAGE, MethodToCall )."
        /// </summary>
        /// <param name="registrar"></param>
        protected virtual void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            // A factory-registered handler without an override makes CreateHandlers throw at that
            // point, so no later handlers are created.
            throw new NotImplementedException("Derived message handlers should override WSMessageHandler<TYPE>::MessageSubscribe(IMessageHandlerRegistrar).");
        }
    }
}

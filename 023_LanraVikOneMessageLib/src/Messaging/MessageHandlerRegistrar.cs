/*
 * Keeps a list of handler callbacks for each message type, keyed by the enum name and guarded by a
 * single lock. Subscribing can wrap a callback with preprocessors created from attributes on its
 * method. A side map from wrapper to original lets Unsubscribe find a wrapped entry when given the
 * original delegate. GetMessageCallbacks hands out the stored list for dispatchers to iterate.
 */
using System;
using System.Collections.Generic;

namespace LanraVik.One.MessageLib.Messaging
{
    /// <summary>
    /// A handler's answer: the result type steers dispatch, and an optional response is sent back
    /// to the sender.
    /// </summary>
    public class MessageCallbackResult
    {
        /// <summary>
        /// In the shown code, the IoT listener stops dispatch on Close, and the preprocessing
        /// wrapper skips the handler on StopProcessing.
        /// </summary>
        public enum MessageResultType
        {
            Continue,
            Close,
            ContinueThenClose,
            StopProcessing,
            Handled
        }

        /// <summary>
        /// Leaves ResultType at its default, Continue (the first enum value), with no response.
        /// </summary>
        public MessageCallbackResult()
        {
        }

        public MessageCallbackResult( MessageResultType resultType )
        {
            ResultType = resultType;
        }

        public MessageCallbackResult( MessageResultType resultType, WSMessage messageResponse )
        {
            ResultType = resultType;
            MessageResponse = messageResponse;
        }

        public MessageResultType ResultType { get; set; }
        public WSMessage MessageResponse { get; set; }
    }

    public class MessageHandlerRegistrar : IMessageHandlerRegistrar
    {
        private object _lock = new object();
        /// <summary>
        /// Keyed by WSMessageType.ToString(). Subscribe does not check for duplicates, so the same
        /// callback added twice is invoked twice.
        /// </summary>
        private Dictionary<string, List<Func<WSMessage, object, MessageCallbackResult>>> _registeredMessageCallbacks = new Dictionary<string, List<Func<WSMessage, object, MessageCallbackResult>>>();
        /// <summary>
        /// Maps each preprocessing wrapper to the callback it wraps. Only wrapped callbacks get an
        /// entry.
        /// </summary>
        private Dictionary<Func<WSMessage, object, MessageCallbackResult>, Func<WSMessage, object, MessageCallbackResult>> _wrappedCallbacks = new Dictionary<Func<WSMessage, object, MessageCallbackResult>, Func<WSMessage, object, MessageCallbackResult>>();

        public void MessageSubscribe( WSMessageType type, Func<WSMessage, object, MessageCallbackResult> callback)
        {
            lock( _lock )
            {
                List<Func<WSMessage, object, MessageCallbackResult>> callbacks = null;
                // The list for a type is created on its first subscription.
                if ( !_registeredMessageCallbacks.TryGetValue( type.ToString(), out callbacks))
                {
                    callbacks = new List<Func<WSMessage, object, MessageCallbackResult>>();
                    _registeredMessageCallbacks.Add( type.ToString(), callbacks );
                }

                Func<WSMessage, object, MessageCallbackResult> newCallback = callback;
                var callbackAttributes = callback.Method.CustomAttributes;
                foreach( var attr in callbackAttributes )
                {
                    // Only attributes that implement IPreprocessMessageAttribute and have a public
                    // parameterless constructor are used. Each subscription gets a fresh instance,
                    // and all other attributes are ignored.
                    if ( typeof( IPreprocessMessageAttribute ).IsAssignableFrom( attr.AttributeType ) && attr.AttributeType.GetConstructor( Type.EmptyTypes ) != null)
                    {
                        var newAttr = Activator.CreateInstance( attr.AttributeType );
                        IPreprocessMessageAttribute processor = newAttr as IPreprocessMessageAttribute;
                        // Each matching attribute wraps the current newCallback, so when several
                        // attributes match every preprocessor runs before the handler.
                        var inner = newCallback;
                        // Because each wrapper encloses the previous one, the last matching
                        // attribute runs first. For example, with attributes A then B, the stored
                        // delegate is B around A around the callback, so B runs, then A, then the
                        // handler.
                        newCallback = ( message, caller ) =>
                        {
                            MessageCallbackResult result = processor.PreprocessMessage( message, caller );
                            if ( result.ResultType == MessageCallbackResult.MessageResultType.StopProcessing)
                            {
                                return result;
                            }
                            else
                            {
                                return inner.Invoke( message, caller );
                            }
                        };
                    }
                }

                callbacks.Add( newCallback );
                // The map is updated only when wrapping took place, so a plain callback is found
                // directly by equality.
                if ( newCallback != callback )
                {
                    _wrappedCallbacks[newCallback] = callback;
                }
            }
        }

        public void MessageUnsubscribe( WSMessageType type, Func<WSMessage, object, MessageCallbackResult> callback)
        {
            lock(_lock)
            {
                List<Func<WSMessage, object, MessageCallbackResult>> callbacks = null;
                if (_registeredMessageCallbacks.TryGetValue(type.ToString(), out callbacks))
                {
                    // Removal is by delegate equality; a callback wrapped by a preprocess
                    // attribute is matched through the wrapper's recorded original.
                    int index = callbacks.FindIndex( c =>
                    {
                        Func<WSMessage, object, MessageCallbackResult> original;
                        return c == callback || ( _wrappedCallbacks.TryGetValue( c, out original ) && original == callback );
                    });
                    // Only the first match is removed, so a callback subscribed twice needs two
                    // unsubscribes. An unknown type or a callback with no match does nothing.
                    if ( index >= 0 )
                    {
                        _wrappedCallbacks.Remove( callbacks[index] );
                        callbacks.RemoveAt( index );
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a type that was never subscribed. The returned list is the registrar's
        /// own list, not a copy.
        /// </summary>
        public bool GetMessageCallbacks(WSMessageType messageType, out List<Func<WSMessage, object, MessageCallbackResult>> callbacks)
        {
            lock (_lock)
            {
                return _registeredMessageCallbacks.TryGetValue(messageType.ToString(), out callbacks);
            }
        }
    }
}

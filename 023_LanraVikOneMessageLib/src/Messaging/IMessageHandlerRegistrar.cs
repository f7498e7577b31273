/*
 * Contract for keeping callbacks per message type: subscribe or unsubscribe one, or fetch the
 * whole list registered for a type through the out parameter.
 */
using System;
using System.Collections.Generic;

namespace LanraVik.One.MessageLib.Messaging
{
    public interface IMessageHandlerRegistrar
    {
        void MessageSubscribe(WSMessageType type, Func<WSMessage, object, MessageCallbackResult> callback);
        void MessageUnsubscribe(WSMessageType type, Func<WSMessage, object, MessageCallbackResult> callback);
        bool GetMessageCallbacks(WSMessageType messageType, out List<Func<WSMessage, object, MessageCallbackResult>> callbacks);
    }
}

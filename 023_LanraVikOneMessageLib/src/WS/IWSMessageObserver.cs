/*
 * Hooks on a connection's traffic: received and outgoing messages are passed by ref, so an
 * implementation may replace them, and sent byte counts arrive with their opcode.
 */
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Messaging.WebSocketLib;

namespace LanraVik.One.MessageLib.WS
{
    public interface IWSMessageObserver
    {
        void PreProcessReceive(ConnectionContext context, ref WSMessage message);

        void PreProcessSend(ConnectionContext context, ref WSMessage message);

        void BytesSent(ConnectionContext context, OpCode dataType, int byteCount);
    }
}

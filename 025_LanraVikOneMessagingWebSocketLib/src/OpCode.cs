namespace LanraVik.One.Messaging.WebSocketLib
{
    /// <summary>
    /// Specifies the type of protocol package that is received by the client.
    /// </summary>
    public enum OpCode
    {
        /// <summary>
        /// Values are the WebSocket frame opcodes from RFC 6455, so they must not be renumbered.
        /// </summary>
        ConnectionClose = 8,
        ContinuationFrame = 0,
        BinaryFrame = 2,
        Ping = 9,
        Pong = 10,
        Textframe = 1
    }
}

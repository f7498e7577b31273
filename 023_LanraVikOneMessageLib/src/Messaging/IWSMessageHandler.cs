namespace LanraVik.One.MessageLib.Messaging
{
    /// <summary>
    /// Marker of the message handlers that WSMessageHandler&lt;TYPE&gt;.CreateHandlers builds.
    /// </summary>
    public interface IWSMessageHandler
    {
    }
}

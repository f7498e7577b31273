/*
 * Contract for attributes whose preprocessor runs before a subscribed handler; a StopProcessing
 * result skips that handler.
 */
namespace LanraVik.One.MessageLib
{
    public interface IPreprocessMessageAttribute
    {
        LanraVik.One.MessageLib.Messaging.MessageCallbackResult PreprocessMessage( LanraVik.One.MessageLib.Messaging.WSMessage message, object caller);
    }
}

using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;

namespace Agent.WebMessaging.Messages
{
    public class EmptyWorkingSetMessagePayload
    {
        public EmptyWorkingSetMessagePayload()
        {
            // Placeholder guidance for the harness template. A null AppName targets this agent's
            // own process; a name is given without ".exe".
            AppName = "The name of the app. EXAMPLE: 'chrome' (No .exe appended). Set to null to call it on the current process (Elsavex)";
        }
        public string AppName {  get; set; }
    }


    public class EmptyWorkingSetMessage : WSPayloadMessage<EmptyWorkingSetMessagePayload>
    {
        static EmptyWorkingSetMessage()
        {
            //Don't use add factory here, it is already added.
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.EMPTY_WORKING_SET, FromJSON<EmptyWorkingSetMessage>);
		}

        public EmptyWorkingSetMessage() : base(WSMessageType.EMPTY_WORKING_SET) 
        {
            Payload = new EmptyWorkingSetMessagePayload();
        }

        public EmptyWorkingSetMessage(EmptyWorkingSetMessagePayload payload) : base(WSMessageType.EMPTY_WORKING_SET, payload) { }
    }


    /// <summary>
    /// This is a command that can be sent to an instance of Elsavex
    /// to instruct it to do a GC.Collect(2).
    /// </summary>
    public class GCCollectMessage : WSMessage
    {
        static GCCollectMessage()
        {
            WSMessage.AddFactory<GCCollectMessage>();
		}

        public GCCollectMessage() : base(WSMessageType.GC_COLLECT) { }
    }
}

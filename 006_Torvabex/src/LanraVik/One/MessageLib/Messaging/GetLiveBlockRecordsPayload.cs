/*
 * Payload with one Reset flag for a live block records request. The parameterless constructor
 * leaves the flag false.
 */
namespace LanraVik.One.MessageLib.Messaging
{
    public class GetLiveBlockRecordsPayload
    {
        public GetLiveBlockRecordsPayload()
        {
        }

        public GetLiveBlockRecordsPayload(bool reset)
        {
            Reset = reset;
        }
        public bool Reset { get; set; }
    }
}

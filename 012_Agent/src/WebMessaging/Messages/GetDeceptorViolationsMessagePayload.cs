/*
 * Payload holding the file path for a violations request.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages
{
    public class GetDeceptorViolationsMessagePayload
    {
        public string FilePathName { get; set; }
	}
}

/*
 * Payload for the find-deceptor request: a local file path plus a ShowExternal flag.
 */
using LanraVik.One.MessageLib.Messaging;
using JitDriverLib;
using Torvabex.Client.Cloud;
using Torvabex.Client.Cloud.DeceptorSettings;
using Agent.Messaging;
using Agent.Deceptors;

namespace Agent.WebMessaging.Messages
{
    public class FindDeceptorMessagePayload
    {
        public string LocalFilePathName { get; set; }
        public bool ShowExternal { get; set; }
	}
}

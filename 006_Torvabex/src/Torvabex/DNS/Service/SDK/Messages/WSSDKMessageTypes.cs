/*
 * Defines the typed WebSocket messages that the DNS service SDK exchanges, each bound to one
 * WSMessageType value, plus the payload classes they carry. Each message class registers a JSON
 * deserializer for its type in a static constructor. C# runs a static constructor only on the
 * class's first use, so a registration takes effect only once its class has been touched. Most
 * classes offer a parameterless constructor and one that takes a ready payload. Some also build
 * the payload from plain arguments.
 */
using System.Collections.Generic;
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Service.Lib.WebMessaging.MessagePayloads;

namespace Torvabex.DNS.Service.SDK.Messages
{
    public class DnsSwitchStateMessage : WSPayloadMessage<DnsSwitchState>
    {
        static DnsSwitchStateMessage()
        {
            // Maps DNSSERVICE_SWITCH_STATE to FromJSON for this class, so incoming JSON of that
            // type becomes a DnsSwitchStateMessage; the classes below repeat this pattern for
            // their own types.
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_SWITCH_STATE,
                WSMessage.FromJSON<DnsSwitchStateMessage>);
        }

        public DnsSwitchStateMessage()
            : base(WSMessageType.DNSSERVICE_SWITCH_STATE)
        {
        }

        public DnsSwitchStateMessage(DnsSwitchState payload)
            : base(WSMessageType.DNSSERVICE_SWITCH_STATE, payload)
        {
        }
    }

    /// <summary>
    /// Carries only its message type and no payload, unlike GetMessageTypesResponse, which holds a
    /// list of WsMessageInfo.
    /// </summary>
    public class GetMessageTypesMessage : WSMessage
    {
        static GetMessageTypesMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.GET_MESSAGE_TYPES,
                WSMessage.FromJSON<GetMessageTypesMessage>);
        }

        public GetMessageTypesMessage()
            : base(WSMessageType.GET_MESSAGE_TYPES)
        {
        }
    }

    public class GetMessageTypesResponse : WSPayloadMessage<List<WsMessageInfo>>
    {
        static GetMessageTypesResponse()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.GET_MESSAGE_TYPES_RESPONSE,
                WSMessage.FromJSON<GetMessageTypesResponse>);
        }

        public GetMessageTypesResponse()
            : base(WSMessageType.GET_MESSAGE_TYPES_RESPONSE)
        {
        }

        public GetMessageTypesResponse(List<WsMessageInfo> payload)
            : base(WSMessageType.GET_MESSAGE_TYPES_RESPONSE, payload)
        {
        }
    }

    public class OperationResponseMessage : WSPayloadMessage<OperationResponse>
    {
        static OperationResponseMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_OPERATION_RESULT,
                WSMessage.FromJSON<OperationResponseMessage>);
        }

        public OperationResponseMessage() :
            base(WSMessageType.DNSSERVICE_OPERATION_RESULT)
        {
        }

        public OperationResponseMessage(OperationResponse payload) :
            base(WSMessageType.DNSSERVICE_OPERATION_RESULT, payload)
        {
        }
    }

    /// <summary>
    /// Nothing here has a default, so a plain new OperationResponse() has Result equal to NotSet,
    /// the first enum member with value zero, and null strings.
    /// </summary>
    public class OperationResponse
    {
        public string OriginalRequest { get; set; }

        public OperationResult Result { get; set; }
        public DnsServiceState DnsState { get; set; }

        public string Message { get; set; }
    }

    public class SwitchLocalDNSMessage : WSPayloadMessage<SwitchLocalMessagePayload>
    {
        static SwitchLocalDNSMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_LOCALDNS_SWITCH,
                WSMessage.FromJSON<SwitchLocalDNSMessage>);
        }

        public SwitchLocalDNSMessage()
            : base(WSMessageType.DNSSERVICE_LOCALDNS_SWITCH)
        {
        }

        public SwitchLocalDNSMessage(SwitchLocalMessagePayload payload) :
            base(WSMessageType.DNSSERVICE_LOCALDNS_SWITCH, payload)
        {
        }

        /// <summary>
        /// Builds the payload from one flag: new SwitchLocalDNSMessage(false) gives UpdateSettings
        /// false, whereas the parameterless constructor leaves Payload unassigned in this class.
        /// </summary>
        public SwitchLocalDNSMessage(bool updateSettings) :
            base(WSMessageType.DNSSERVICE_LOCALDNS_SWITCH)
        {
            Payload = new SwitchLocalMessagePayload { UpdateSettings = updateSettings };
        }
    }

    /// <summary>
    /// Reuses SwitchLocalMessagePayload from SwitchLocalDNSMessage, and only the message type
    /// DNSSERVICE_LOCALDNS_RESTORE differs.
    /// </summary>
    public class RestoreLocalDNSMessage : WSPayloadMessage<SwitchLocalMessagePayload>
    {
        static RestoreLocalDNSMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_LOCALDNS_RESTORE,
                WSMessage.FromJSON<RestoreLocalDNSMessage>);
        }

        public RestoreLocalDNSMessage()
            : base(WSMessageType.DNSSERVICE_LOCALDNS_RESTORE)
        {
        }

        public RestoreLocalDNSMessage(SwitchLocalMessagePayload payload) :
            base(WSMessageType.DNSSERVICE_LOCALDNS_RESTORE, payload)
        {
        }

        public RestoreLocalDNSMessage(bool updateSettings) :
            base(WSMessageType.DNSSERVICE_LOCALDNS_RESTORE)
        {
            Payload = new SwitchLocalMessagePayload { UpdateSettings = updateSettings };
        }
    }

    public class SwitchLocalMessagePayload
    {
        /// <summary>
        /// Defaults UpdateSettings to true, so any code that creates this payload without setting
        /// the flag gets true; the bool constructors above overwrite it.
        /// </summary>
        public SwitchLocalMessagePayload()
        {
            UpdateSettings = true;
        }

        public bool UpdateSettings { get; set; }
    }

    public class UpdateSettingsMessage : WSPayloadMessage<UpdateSettingsMessagePayload>
    {
        static UpdateSettingsMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_SETTINGS_UPDATE,
                WSMessage.FromJSON<UpdateSettingsMessage>);
        }

        public UpdateSettingsMessage()
            : base(WSMessageType.DNSSERVICE_SETTINGS_UPDATE)
        {
        }

        public UpdateSettingsMessage(UpdateSettingsMessagePayload payload) :
            base(WSMessageType.DNSSERVICE_SETTINGS_UPDATE, payload)
        {
        }

        public UpdateSettingsMessage(DnsSettings settings, bool restartIfNeeded) :
            base(WSMessageType.DNSSERVICE_SETTINGS_UPDATE)
        {
            // The object initializer runs after the payload constructor, so the default Settings
            // are built first and then replaced by the caller's settings, even when that argument
            // is null.
            Payload = new UpdateSettingsMessagePayload { RestartIfNeeded = restartIfNeeded, Settings = settings };
        }
    }

    public class UpdateSettingsMessagePayload
    {
        /// <summary>
        /// Seeds Settings with fixed defaults so a payload created without arguments does not start
        /// with null Settings: primary and secondary DNS addresses, a block-list URL, blocking and
        /// local switching on, and HTTPS off.
        /// </summary>
        public UpdateSettingsMessagePayload()
        {
            Settings = new DnsSettings
            {
                PrimaryDNS = "149.112.112.254",
                SecondaryDNS = "149.112.149.254",
                BlockListUrl = "https://storage.example/blocklists/blockLists.json",
                EnableBlocks = true,
                SwitchLocal = true,
                UseHttps = false,
            };
        }

        public DnsSettings Settings { get; set; }

        /// <summary>
        /// Stays false unless it is set, because the constructor leaves it alone.
        /// </summary>
        public bool RestartIfNeeded { get; set; }
    }

    public class SetAllowedUrlGateMessage : WSPayloadMessage<List<string>>
    {
        static SetAllowedUrlGateMessage()
        {
            // Registers through the inherited AddFactory helper instead of naming the message type
            // and FromJSON explicitly, as the classes above do.
            AddFactory<SetAllowedUrlGateMessage>();
        }

        public SetAllowedUrlGateMessage() : base(WSMessageType.DNSSERVICE_URLGATE_SET_ALLOWED)
        {
            // Starts with an empty list so Payload is not null for a message built without
            // arguments; the list overload passes the caller's list through as it is, null
            // included.
            Payload = new List<string>();
        }

        public SetAllowedUrlGateMessage(List<string> payload) : base(WSMessageType.DNSSERVICE_URLGATE_SET_ALLOWED, payload)
        {
        }
    }
    
    public class GetUrlGateMessage:WSMessage
    {
        static GetUrlGateMessage()
        {
            AddFactory<GetUrlGateMessage>();
        }

        public GetUrlGateMessage():base(WSMessageType.DNSSERVICE_URLGATE_GET)
        {
        }
    }

    public class UrlGateMessage : WSPayloadMessage<UrlGateRecord>
    {
        static UrlGateMessage()
        {
            AddFactory<UrlGateMessage>();
        }

        public UrlGateMessage() : base(WSMessageType.DNSSERVICE_URLGATE)
        {
            // Likewise starts with an empty UrlGateRecord instead of leaving Payload unassigned.
            Payload = new UrlGateRecord();
        }

        public UrlGateMessage(UrlGateRecord payload) : base(WSMessageType.DNSSERVICE_URLGATE, payload)
        {
        }
    }
}

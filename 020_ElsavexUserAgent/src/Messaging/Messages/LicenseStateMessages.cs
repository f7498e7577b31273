/*
 * Defines a license-updated message that carries a UserLicense payload and registers its type with
 * the WSMessage factory. The parameterless constructor leaves the payload unset.
 */
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model.Licensing;

namespace Elsavex.UserAgent.Messaging.Messages;

public class LicenseStateMessages : WSPayloadMessage<UserLicense>
{
    static LicenseStateMessages()
    {
        WSMessage.AddFactory<LicenseStateMessages>();
    }
    public LicenseStateMessages() : base(WSMessageType.ELSAVEX_LICENSE_UPDATED)
    {
    }
    public LicenseStateMessages(UserLicense payload) : base(WSMessageType.ELSAVEX_LICENSE_UPDATED, payload)
    {
    }
}

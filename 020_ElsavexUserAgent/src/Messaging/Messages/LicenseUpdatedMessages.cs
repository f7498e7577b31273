/*
 * Defines the license-updated message that carries a UserLicense. The static constructor registers
 * its factory, and both constructors fix the type to ELSAVEX_LICENSE_UPDATED.
 */
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model.Licensing;

namespace Elsavex.UserAgent.Messaging.Messages;

public class LicenseUpdatedMessages : WSPayloadMessage<UserLicense>
{
    static LicenseUpdatedMessages()
    {
        AddFactory<LicenseUpdatedMessages>();
    }

    public LicenseUpdatedMessages() : base(WSMessageType.ELSAVEX_LICENSE_UPDATED)
    {

    }
    public LicenseUpdatedMessages(UserLicense payload) : base(WSMessageType.ELSAVEX_LICENSE_UPDATED, payload)
    {

    }
}

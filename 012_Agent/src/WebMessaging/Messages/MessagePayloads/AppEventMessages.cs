/*
 * Plain data shapes for pop-up messages, made of settable properties, with free-form JSON held as
 * JObject or JToken. ExPopShowPayload is the core shape: it identifies the pop-up, carries
 * optional ExPopContents and IterableData, and nests an ExPopShowNotificationMessagePayload with
 * display parameters such as position, size, severity and a raw JObject payload.
 */
using Newtonsoft.Json.Linq;
using Agent.Services;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages.MessagePayloads;

public class ExPopUpButtonPressedPayload
{
    public ExPopUpButtonPressedPayload()
    {

    }

    /// <summary>
    /// ButtonId and ActionId have no initializer, so they stay null until assigned even though they
    /// are declared as non-nullable strings.
    /// </summary>
    public string ButtonId { get; set; }
    public string ActionId { get; set; }
    public string? ContextData { get; set; }

    public IterableData? IterableData { get; set; }
}

public class ExPopShowNotificationMessagePayload
{
    public ExPopShowNotificationMessagePayload()
    {
        // Only ScreenPosition gets a non-default start value; Width and Height start at 0, the
        // flags at false, and the nullable X and Y stay null.
        ScreenPosition = WindowPosition.BottomRight;
    }

    public string? PopupType { get; set; }     
    public string? PackageUrl { get; set; }
    public string? Name { get; set; }  
    public string? EventReason { get; set; } 
    public string? ShowConditions { get; set; } 
    public WindowPosition ScreenPosition { get; set; } 
    public int? X { get; set; }  
    public int? Y { get; set; }  
    public double Width { get; set; } 
    public double Height { get; set; } 
    /// <summary>
    /// Timeout and CacheWindow are kept as text, unlike ExPopShowPayload.TimeoutSeconds, which is
    /// an int.
    /// </summary>
    public string? Timeout { get; set; } 
    public PopUpSeverity Severity { get; set; } 
    public string? CacheWindow { get; set; }

    public JObject? PopUpPayload { get; set; }

    public long? EventTimeInTicks { get; set; } 
    public bool IsEnabled { get; set; }
    public bool ShowInTaskbar { get; set; }
    public bool CloseMain { get; set; }
    public PopUpRequiredLicenseState RequiredLicenseState { get; set; }
}

public class ExPopShowPayload
{
    public ExPopShowPayload()
    {
        // Creating the nested parameters here means a newly constructed payload starts with a
        // non-null ShowPopUpParams whose position is BottomRight.
        ShowPopUpParams = new ExPopShowNotificationMessagePayload();
    }

    public string UUID { get; set; }
    public string RegistrationKey { get; set; }
    public string Source { get; set; }
    public int TimeoutSeconds { get; set; }
    public ExPopContents Contents { get; set; }
    public IterableData? IterableData { get; set; }

    public ExPopShowNotificationMessagePayload ShowPopUpParams { get; set; }
}
public class IterableData
{
    public string? BootstrapperURL { get; set; }

    public int? IterableCampaignId { get; set; }

    public string? IterableMessageId { get; set; }

    public string? IterableUserId { get; set; }

    public string? IterableUserEmail { get; set; }


    /// <summary>
    /// IterablePriorityLevel and DisplayPosition are not nullable, so an absent value reads as 0 or
    /// the enum's default value rather than null.
    /// </summary>
    public double IterablePriorityLevel  { get; set; }

    public string? CampaignName { get; set; }

    public int? WorkflowId { get; set; }

    public string? WorkflowName { get; set; }

    public string? TemplateName { get; set; }

    public int? IterableChannelId { get; set; }
    public int? ExperimentId { get; set; }

    public string? ExpiresAt { get; set; }

    public JToken? TransactionalData { get; set; }

    public int? TemplateId { get; set; }

    public int? IterableContentId { get; set; }


    public WindowPosition DisplayPosition { get; set; }


    public JToken? CustomPayload { get; set; }

}
public class ExPopContents
{
    public string? Contents { get; set; }
    /// <summary>
    /// IsCompresssed only flags whether Contents holds compressed text; this class itself does no
    /// compression or decompression.
    /// </summary>
    public bool IsCompresssed { get; set; }
}


public class JitDriverBlockProcPayload
{
    public JitDriverBlockProcPayload()
    {
    }

    public string? FilePathName { get; set; }
    public string? Tag { get; set; }

}

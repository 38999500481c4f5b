using System.Text.Json.Serialization;

namespace RalveTo.UI.Diagnostics.LocalReports;

/// <summary>Pilot-local admin lifecycle for a user-sent diagnostic report.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ReviewDecision>))]
public enum ReviewDecision
{
    /// <summary>Not yet decided, or no longer acceptable and awaiting removal.</summary>
    Review = 0,
    /// <summary>Waiting for the operator to approve server delivery.</summary>
    Manual = 1,
    /// <summary>Algorithm said deliver without waiting; the operator was notified at submit.</summary>
    Automatic = 2,
    /// <summary>The operator deliberately kept this report local only.</summary>
    Declined = 3,
    /// <summary>Legacy phase-one decision meaning the server accepted protected local testing.</summary>
    DeliveredToTest = 4,
    /// <summary>The server accepted production intake after the evidence probe passed.</summary>
    Delivered = 5,
    /// <summary>The server evidence probe rejected this local bundle.</summary>
    Rejected = 6,
    /// <summary>Finally approved for the nightly expired-bundle purge.</summary>
    Deleted = 7,
    /// <summary>At least one noncritical file failed while the complete manifest and core files were accepted.</summary>
    PartialDelivery = 8,
    /// <summary>The operator chose to send the report without their own description.</summary>
    SendSanitized = 9,
}

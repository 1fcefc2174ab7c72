namespace Renrelia.Hostpanel.Plugins.Skrill.Enums;

/// <summary>The transaction status codes Skrill reports.</summary>
internal enum SkrillTransactionStatus
{
    /// <summary>
    /// These numbers are the plugin's own, not Skrill's codes. SkrillStatusCodes.Parse maps
    /// Skrill's text to them.
    /// </summary>
    Unknown = 0,
    Processed = 1,
    Pending = 2,
    Cancelled = 3,
    Failed = 4,
    Chargeback = 5,
    PendingReview = 6,
}

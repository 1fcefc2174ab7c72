using Renrelia.Hostpanel.Plugins.Skrill.Enums;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Skrill.Api;

/// <summary>Translates between Skrill's transaction status codes and the gateway's own type.</summary>
internal static class SkrillStatusCodes
{
    public static SkrillTransactionStatus Parse(string value)
    {
        // The match is exact and ordinal. " 2" or "+2" maps to Unknown.
        return value switch
        {
            "2" => SkrillTransactionStatus.Processed,
            "1" => SkrillTransactionStatus.PendingReview,
            "0" => SkrillTransactionStatus.Pending,
            "-1" => SkrillTransactionStatus.Cancelled,
            "-2" => SkrillTransactionStatus.Failed,
            "-3" => SkrillTransactionStatus.Chargeback,

            _ => SkrillTransactionStatus.Unknown,
        };
    }

    /// <summary>
    /// A cancelled, failed or charged back transaction is no longer a payment, so it maps to
    /// <see cref="GatewayPaymentState.Failed"/>.
    /// </summary>
    public static GatewayPaymentState ToState(SkrillTransactionStatus status)
    {
        // Unknown maps to Pending, so an unrecognised code never marks a payment paid or
        // failed.
        return status switch
        {
            SkrillTransactionStatus.Processed => GatewayPaymentState.Paid,

            SkrillTransactionStatus.Failed or
            SkrillTransactionStatus.Cancelled or
            SkrillTransactionStatus.Chargeback => GatewayPaymentState.Failed,

            _ => GatewayPaymentState.Pending,
        };
    }
}

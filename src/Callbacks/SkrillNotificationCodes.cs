/*
 * Gives each refusal reason one fixed code made of upper case letters and underscores, and every
 * code begins with the plugin's own prefix.
 */
namespace Renrelia.Hostpanel.Plugins.Skrill.Callbacks;

/// <summary>The plugin's own codes for why a notification was refused.</summary>
internal static class SkrillNotificationCodes
{
    /// <summary>
    /// Each code is under forty characters, so SkrillClient.SafeCode would pass it unchanged.
    /// </summary>
    public const string RouteUnknown = "SKRILL_ROUTE_UNKNOWN";
    public const string Malformed = "SKRILL_NOTIFICATION_MALFORMED";
    public const string SignatureInvalid = "SKRILL_SIGNATURE_INVALID";
    public const string MerchantMismatch = "SKRILL_MERCHANT_MISMATCH";
    public const string OrderUnknown = "SKRILL_ORDER_UNKNOWN";
    public const string AmountMismatch = "SKRILL_AMOUNT_MISMATCH";
}

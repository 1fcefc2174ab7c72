// Stands in for the hosting panel's plugin SDK: only the members the Skrill plugin calls.
using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>What the panel asks a gateway to charge.</summary>
/// <param name="OrderNumber">The panel's order number.</param>
/// <param name="AmountMinor">The amount in minor units of the currency.</param>
/// <param name="Currency">The numeric ISO 4217 code, or null for the account's own.</param>
/// <param name="ReturnUrl">Where the buyer comes back to.</param>
/// <param name="CallbackBaseUrl">The plugin's base address on the panel, or null.</param>
/// <param name="Language">The buyer's language, such as "de-DE", or null.</param>
/// <param name="PayerEmail">The buyer's email, or null.</param>
/// <param name="Description">What is bought, or null.</param>
public sealed record PaymentInstruction(
    string OrderNumber,
    long AmountMinor,
    string? Currency,
    string? ReturnUrl,
    string? CallbackBaseUrl,
    string? Language,
    string? PayerEmail,
    string? Description);

/// <summary>A started payment: the gateway's id for it and where the buyer is sent.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

/// <summary>A payment's state as the gateway reports it.</summary>
/// <param name="State">Pending, Paid or Failed.</param>
/// <param name="GatewayTransactionId">The gateway's own transaction id, when known.</param>
/// <param name="RawStatus">The status as the gateway wrote it.</param>
/// <param name="AmountMinor">The amount paid, for a paid payment.</param>
/// <param name="CurrencyNumeric">The numeric currency paid in, for a paid payment.</param>
/// <param name="FailureReason">Why the payment failed, when the gateway says.</param>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? GatewayTransactionId,
    string? RawStatus,
    long? AmountMinor,
    string? CurrencyNumeric,
    string? FailureReason);

/// <summary>What the panel asks a gateway to refund.</summary>
/// <param name="GatewayOrderId">The id the payment was started under.</param>
/// <param name="RefundId">The panel's id of this refund; a retry reuses it.</param>
/// <param name="AmountMinor">The amount to refund now.</param>
/// <param name="AlreadyRefundedMinor">What earlier refunds of the payment returned.</param>
/// <param name="Currency">The numeric ISO 4217 code, or null for the account's own.</param>
public sealed record RefundInstruction(
    string GatewayOrderId,
    string RefundId,
    long AmountMinor,
    long AlreadyRefundedMinor,
    string? Currency);

/// <summary>Converts between decimal amount text and minor units, by ISO 4217.</summary>
public static class PluginMoney
{
    /// <summary>"12.50" in EUR gives 1250; text with more decimals than the currency has is refused.</summary>
    /// <exception cref="FormatException">The text is not a plain non-negative amount.</exception>
    /// <exception cref="OverflowException">The amount does not fit a long.</exception>
    public static long ToMinorUnits(string text, string currencyAlpha)
    {
        ArgumentNullException.ThrowIfNull(text);
        int decimals = Decimals(currencyAlpha);
        int point = text.IndexOf('.');
        string whole = point < 0 ? text : text[..point];
        string fraction = point < 0 ? string.Empty : text[(point + 1)..];
        if (whole.Length == 0 || !whole.All(char.IsAsciiDigit)
            || (point >= 0 && fraction.Length == 0)
            || fraction.Length > decimals || !fraction.All(char.IsAsciiDigit))
        {
            throw new FormatException("The amount is not a plain non-negative amount in " + currencyAlpha + ".");
        }

        long minor = long.Parse(whole, NumberStyles.None, CultureInfo.InvariantCulture);
        for (int i = 0; i < decimals; i++)
        {
            minor = checked((minor * 10) + (i < fraction.Length ? fraction[i] - '0' : 0));
        }

        return minor;
    }

    /// <summary>1250 in EUR gives "12.50", 1250 in JPY gives "1250".</summary>
    public static string ToDecimalText(long minor, string currencyAlpha)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(minor);
        int decimals = Decimals(currencyAlpha);
        string digits = minor.ToString(CultureInfo.InvariantCulture).PadLeft(decimals + 1, '0');
        return decimals == 0 ? digits : digits[..^decimals] + "." + digits[^decimals..];
    }

    private static int Decimals(string currencyAlpha)
    {
        ArgumentNullException.ThrowIfNull(currencyAlpha);
        return currencyAlpha.ToUpperInvariant() switch
        {
            "ISK" or "JPY" or "KRW" => 0,
            "BHD" or "JOD" or "KWD" or "OMR" or "TND" => 3,
            _ => 2,
        };
    }
}

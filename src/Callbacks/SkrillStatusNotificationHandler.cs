using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Skrill.Api;
using Renrelia.Hostpanel.Plugins.Skrill.Configuration;
using Renrelia.Hostpanel.Plugins.Skrill.Enums;
using Renrelia.Hostpanel.Plugins.Skrill.Ledger;
using Renrelia.Hostpanel.Plugins.Skrill.Signatures;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Skrill.Callbacks;

/// <summary>
/// Validates and applies Skrill's asynchronous status notification.
/// </summary>
/// <remarks>
/// <para>
/// The body is form-urlencoded rather than JSON: it comes from Skrill's servers, not a hostpanel UI, so
/// the spec's own keys are kept verbatim and decoded with <see cref="SkrillForm"/> instead of a JSON
/// binder.
/// </para>
/// <para>
/// Status alone is never applied. The merchant, amount and currency must match before the result
/// drives anything, so the numbers are checked against what the gateway recorded when it created
/// the order.
/// </para>
/// </remarks>
internal sealed class SkrillStatusNotificationHandler
{
    /// <summary>The one route this plugin serves; merchants paste it into status_url.</summary>
    public const string Route = "/status";

    // A genuine notification never approaches this.
    private const int MaxBodyBytes = 16 * 1024;

    /// <summary>
    /// Also bounds the identifier the ledger hashes for its keys.
    /// </summary>
    private const int MaxTransactionIdLength = 100;

    /// <summary>
    /// The same 200 "OK" answers both a first delivery and a repeat.
    /// </summary>
    private static readonly ReadOnlyMemory<byte> OkBody = Encoding.ASCII.GetBytes("OK");

    private readonly SkrillSettings _settings;
    private readonly SkrillLedger _ledger;
    private readonly ILogger _logger;

    public SkrillStatusNotificationHandler(SkrillSettings settings, SkrillLedger ledger, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(logger);

        _settings = settings;
        _ledger = ledger;
        _logger = logger;
    }

    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Any other area, method or route is answered 404 before the body is touched.
        if (call.Area != PluginArea.Gateway
            || call.Method != PluginRouteMethod.Post
            || !string.Equals(call.Route, Route, StringComparison.Ordinal))
        {
            return PluginReply.Problem(404, SkrillNotificationCodes.RouteUnknown);
        }

        // Size is checked before decoding, so an oversized body is never decoded. An empty body is
        // refused outright.
        if (call.Body.Length > MaxBodyBytes || call.Body.Length == 0
            || !TryDecode(call.Body, out string text)
            || !SkrillForm.TryParse(text, out var fields)
            || !TryReadSigned(fields, out var signed))
        {
            // Deliberately no body echo: a notification this plugin cannot even read is noise, and the
            // raw text can be many KB of arbitrary note content.
            _logger.LogWarning("Skrill notification refused: the body is not a readable notification.");
            return Problem(SkrillNotificationCodes.Malformed);
        }

        // Only the field for the configured digest is read. If it is absent, the signature stays
        // null and Verify gets that null.
        fields.TryGetValue(_settings.Signature == SkrillSignatureKind.Sha256
            ? "sha2sig"
            : "md5sig", out string? signature);

        // Signed but unusable -- no secret word configured, or no signature at all -- reads as forged:
        // this gateway is built to trust Skrill's status, so failing closed is the point.
        if (!SkrillSignature.Verify(_settings.Signature, _settings.SecretWord, signed, signature))
        {
            _logger.LogWarning("Skrill notification refused: the signature does not verify.");
            return PluginReply.Problem(403, SkrillNotificationCodes.SignatureInvalid);
        }

        // pay_to_email is unsigned, so it is checked only after the signature has passed.
        if (!IsOwnMerchant(fields, signed))
        {
            _logger.LogWarning("Skrill notification refused: it names another merchant account.");
            return PluginReply.Problem(403, SkrillNotificationCodes.MerchantMismatch);
        }

        // transaction_id is looked up as the order number the order was recorded under.
        SkrillExpectedPayment? expected = await _ledger.FindOrderAsync(signed.TransactionId, ct);
        if (expected is null)
        {
            // A notification for an order this plugin never created is refused rather than applied.
            _logger.LogWarning("Skrill notification refused: it names an order this plugin did not create.");
            return Problem(SkrillNotificationCodes.OrderUnknown);
        }

        // Compares the amount and currency fields, not mb_amount or mb_currency.
        if (!MatchesExpected(fields, expected))
        {
            _logger.LogWarning("Skrill notification refused: the amount or currency differs from the order.");
            return Problem(SkrillNotificationCodes.AmountMismatch);
        }

        // Marking comes after every check, so a refused notification never uses up the claim and a
        // later valid delivery still gets through.
        if (!await _ledger.MarkNotificationAsync(signed.TransactionId, signed.Status, ct))
        {
            // Signed re-delivery of a status already applied: answering OK again is exactly what stops
            // Skrill retrying, and applying twice would record the payment twice.
            return Ok();
        }

        // A host without the payment API still gets the claim marked and OK returned, with no
        // order read.
        if (call.Host is IPluginHostPaymentApi orderApi)
        {
            try
            {
                await orderApi.RequestOrderReadAsync(signed.TransactionId, ct);
            }
            catch
            {
                // Uses CancellationToken.None so a cancellation that caused the failure cannot
                // also stop the release. A claim left behind would make the re-delivery look like
                // a duplicate.
                await _ledger.UnmarkNotificationAsync(signed.TransactionId, signed.Status, CancellationToken.None);
                throw;
            }
        }

        return Ok();
    }

    private static PluginReply Ok()
        => PluginReply.Raw(200, OkBody, "text/plain");

    private static PluginReply Problem(string code)
        => PluginReply.Problem(400, code);

    private static bool TryDecode(ReadOnlyMemory<byte> body, out string text)
    {
        try
        {
            // Strict UTF-8: a body that is not valid UTF-8 is refused rather than garbled.
            text = new UTF8Encoding(false, true).GetString(body.Span);
            return true;
        }
        catch (DecoderFallbackException)
        {
            text = string.Empty;
            return false;
        }
    }

    private static bool TryReadSigned(
        IReadOnlyDictionary<string, string> fields,
        out SkrillSignedFields signed)
    {
        // Assigned so the out value is defined on the failure path.
        signed = new SkrillSignedFields(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

        if (!fields.TryGetValue("merchant_id", out string? merchantId)
            || !fields.TryGetValue("transaction_id", out string? transactionId)
            || !fields.TryGetValue("mb_amount", out string? mbAmount)
            || !fields.TryGetValue("mb_currency", out string? mbCurrency)
            || !fields.TryGetValue("status", out string? status)
            || transactionId.Length is 0 or > MaxTransactionIdLength
            || merchantId.Length == 0
            || status.Length == 0)
        {
            return false;
        }

        signed = new SkrillSignedFields(merchantId, transactionId, mbAmount, mbCurrency, status);
        return true;
    }

    /// <summary>The merchant is named twice: inside the signed string and as an unsigned convenience field.</summary>
    private bool IsOwnMerchant(IReadOnlyDictionary<string, string> fields, SkrillSignedFields signed)
    {
        // The merchant id is checked only when one is configured, and the match is exact.
        if (_settings.MerchantId is not null
            && !string.Equals(signed.MerchantId, _settings.MerchantId, StringComparison.Ordinal))
        {
            return false;
        }

        // A missing pay_to_email passes. A present one must match after trimming, ignoring case.
        return !fields.TryGetValue("pay_to_email", out string? payTo)
               || string.Equals(payTo.Trim(), _settings.MerchantEmail, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Exact amount and currency match -- no tolerance.</summary>
    private static bool MatchesExpected(
        IReadOnlyDictionary<string, string> fields,
        SkrillExpectedPayment expected)
    {
        if (!fields.TryGetValue("amount", out string? amount)
            || !fields.TryGetValue("currency", out string? currency)
            || !string.Equals(currency, expected.CurrencyAlpha, StringComparison.Ordinal))
        {
            return false;
        }

        // An amount that cannot be parsed or overflows counts as a mismatch, not an error.
        try
        {
            return PluginMoney.ToMinorUnits(amount, expected.CurrencyAlpha) == expected.AmountMinor;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
}

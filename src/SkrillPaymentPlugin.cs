using System.Net.Http;
using Hostpanel.Sdk.Plugins;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Skrill.Api;
using Renrelia.Hostpanel.Plugins.Skrill.Callbacks;
using Renrelia.Hostpanel.Plugins.Skrill.Configuration;
using Renrelia.Hostpanel.Plugins.Skrill.Enums;
using Renrelia.Hostpanel.Plugins.Skrill.Ledger;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Skrill;

/// <summary>
/// The Skrill plugin: sends the buyer to a payment session Skrill prepares, confirms payments
/// from Skrill's status reports and status queries, and refunds through Skrill.
///
/// What must be remembered between calls is kept in the host's plugin store rather than in a
/// field.
///
/// One plugin is one Skrill account, charged in one currency. A charge in another currency is
/// refused before any money moves.
/// </summary>
public sealed class SkrillPaymentPlugin : IPaymentPlugin, IPluginEndpoints
{
    /// <summary>The longest transaction id Skrill accepts, which is the host's order number.</summary>
    private const int MaxTransactionIdLength = 100;

    /// <summary>The longest return address Skrill accepts.</summary>
    private const int MaxReturnUrlLength = 240;

    /// <summary>The longest status address Skrill accepts.</summary>
    private const int MaxStatusUrlLength = 400;

    /// <summary>The longest pay_from_email Skrill stores.</summary>
    private const int MaxPayerEmailLength = 100;

    /// <summary>The longest value Skrill stores for a detail field.</summary>
    private const int MaxDetailTextLength = 240;

    private readonly SkrillSettings settings;
    private readonly SkrillClient client;
    private readonly SkrillLedger ledger;
    private readonly ILogger<SkrillPaymentPlugin> logger;

    /// <summary>
    /// Creates the plugin from its host-delivered properties. Malformed settings are refused
    /// here rather than at use.
    /// </summary>
    public SkrillPaymentPlugin(
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        IPluginStore store,
        ILogger<SkrillPaymentPlugin> logger)
        : this(
            configuration,
            httpClientFactory,
            store,
            logger,
            SkrillEndpoints.Production,
            TimeProvider.System)
    {
    }

    /// <summary>For tests: aims the plugin at a fixture host and a controlled clock.</summary>
    internal SkrillPaymentPlugin(
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        IPluginStore store,
        ILogger<SkrillPaymentPlugin> logger,
        SkrillEndpoints endpoints,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(logger);

        settings = SkrillSettingsReader.Read(configuration);
        client = new SkrillClient(
            httpClientFactory.CreateClient("skrill"),
            new PluginHttp(timeProvider),
            endpoints,
            settings);
        ledger = new SkrillLedger(store);
        this.logger = logger;
    }

    /// <inheritdoc />
    public string CurrencyCode => settings.CurrencyNumeric;

    /// <inheritdoc />
    public bool AcceptsCurrency(string currencyNumeric)
    {
        return string.Equals(currencyNumeric, settings.CurrencyNumeric, StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public async Task<PaymentSession> CreatePaymentAsync(
        PaymentInstruction instruction,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // A null currency skips this check and the charge is made in the account currency. Any
        // other value must match the account's numeric code exactly.
        EnsureAccountCurrency(instruction.Currency, nameof(instruction.Currency));
        ValidateOrderNumber(instruction.OrderNumber);
        // A zero or negative amount is refused before the ledger is written or Skrill is called.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);

        string returnUrl = RequireAddress(instruction.ReturnUrl, MaxReturnUrlLength, nameof(instruction.ReturnUrl));

        // Skrill always receives the account's own currency, never one taken from the instruction.
        // The cancel address is the return address, so the buyer comes back to the same place
        // either way, and the outcome comes from status reports and reads.
        var fields = new List<KeyValuePair<string, string>>
        {
            new("pay_to_email", settings.MerchantEmail),
            new("transaction_id", instruction.OrderNumber),
            new("amount", AmountText(instruction.AmountMinor)),
            new("currency", settings.CurrencyAlpha),
            new("return_url", returnUrl),
            new("cancel_url", returnUrl),
        };

        // No callback address is not an error: the payment is then confirmed by status reads,
        // which is slower but still correct.
        if (!string.IsNullOrEmpty(instruction.CallbackBaseUrl))
        {
            // The length limit applies after "/status" is appended, so the base address may be at
            // most 393 characters.
            string statusUrl = RequireAddress(
                instruction.CallbackBaseUrl + "/status",
                MaxStatusUrlLength,
                nameof(instruction.CallbackBaseUrl));
            fields.Add(new KeyValuePair<string, string>("status_url", statusUrl));
        }
        else
        {
            this.logger.LogWarning(
                "The host gave no callback address; Skrill payments are confirmed by status reads only.");
        }

        string? language = Language(instruction.Language);
        if (language is not null)
        {
            fields.Add(new KeyValuePair<string, string>("language", language));
        }

        string? payerEmail = instruction.PayerEmail;
        // An email over the limit is left out rather than cut short, because a shortened email
        // would be a different address.
        if (payerEmail is not null && payerEmail.Length is > 0 and <= MaxPayerEmailLength)
        {
            fields.Add(new KeyValuePair<string, string>("pay_from_email", payerEmail));
        }

        fields.Add(new KeyValuePair<string, string>("detail1_description", "Invoice"));
        // With no description, the order number is shown instead. Either is cut to Skrill's limit.
        fields.Add(new KeyValuePair<string, string>(
            "detail1_text",
            Truncate(instruction.Description ?? instruction.OrderNumber, MaxDetailTextLength)));

        // The order is recorded before the session is asked for, so that whatever Skrill
        // reports for it meets figures the plugin already holds.
        await this.ledger.RecordOrderAsync(
            instruction.OrderNumber,
            new SkrillExpectedPayment(instruction.AmountMinor, settings.CurrencyAlpha),
            ct).ConfigureAwait(false);

        string sessionId = await this.client.PrepareSessionAsync(fields, ct).ConfigureAwait(false);

        // The order number is returned as the gateway order id because it is the transaction_id
        // that GetStatusAsync later queries by.
        return new PaymentSession(instruction.OrderNumber, client.RedirectAddress(sessionId));
    }

    /// <inheritdoc />
    public async Task<GatewayPaymentStatus> GetStatusAsync(
        string gatewayOrderId,
        CancellationToken ct)
    {
        ValidateOrderNumber(gatewayOrderId);

        IReadOnlyDictionary<string, string>? status;
        try
        {
            status = await this.client.QueryStatusAsync(gatewayOrderId, ct).ConfigureAwait(false);
        }
        catch (PluginHttpException ex)
        {
            this.logger.LogWarning(
                "Skrill status query failed ({Fault}); the payment stays pending.",
                ex.Fault);
            // A failed query says nothing about the payment itself, so it stays pending and the
            // host may ask again. The failure is never reported as a refusal.
            return Pending(null);
        }
        catch (SkrillApiException ex)
        {
            this.logger.LogWarning(
                "Skrill status query failed: {Reason} The payment stays pending.",
                ex.Message);
            return Pending(null);
        }

        if (status is null)
        {
            return Pending(null);
        }

        // An answer is only ever believed for the order asked about: an answer that does not
        // name this order cannot be shown to be about it.
        status.TryGetValue("status", out string? rawStatus);
        if (!status.TryGetValue("transaction_id", out string? answeredOrder)
            || !string.Equals(answeredOrder, gatewayOrderId, StringComparison.Ordinal))
        {
            this.logger.LogWarning(
                "Skrill status answer names another order; the payment stays pending.");
            return Pending(rawStatus);
        }

        // The answer must also be this account's. The transaction id is the host's own order
        // number, so only the merchant account distinguishes a payment of this account from a
        // payment of another account that happens to share it.
        if (status.TryGetValue("pay_to_email", out string? answeredMerchant)
            && !string.Equals(
                answeredMerchant.Trim(),
                settings.MerchantEmail,
                StringComparison.OrdinalIgnoreCase))
        {
            this.logger.LogWarning(
                "Skrill status answer names another merchant account; the payment stays pending.");
            return Pending(rawStatus);
        }

        // Only Paid goes on to the amount and currency check. Every other state is passed on as
        // Skrill reports it.
        GatewayPaymentState state = SkrillStatusCodes.ToState(SkrillStatusCodes.Parse(rawStatus));

        status.TryGetValue("mb_transaction_id", out string? skrillId);

        // A processed payment is confirmed only for the exact amount in the order's currency;
        // anything that cannot be read as such leaves the payment pending.
        if (state == GatewayPaymentState.Paid)
        {
            return await ConfirmPaidAsync(gatewayOrderId, status, skrillId, rawStatus, ct)
                .ConfigureAwait(false);
        }

        // States other than Paid carry no amount or currency.
        return new GatewayPaymentStatus(state, skrillId, rawStatus, null, null, null);
    }

    /// <inheritdoc />
    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        EnsureAccountCurrency(instruction.Currency, nameof(instruction.Currency));
        ValidateOrderNumber(instruction.GatewayOrderId);
        // RefundId keys the ledger claim, so each refund must have its own id. A retry of the same
        // refund reuses it.
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.RefundId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);

        // The claim is taken before Skrill is contacted. A refund already completed returns its
        // stored reference again without another call.
        SkrillRefundClaim claim = await this.ledger.ClaimRefundAsync(
            instruction.RefundId, ct).ConfigureAwait(false);
        switch (claim.State)
        {
            // A Completed claim without a reference falls to the default branch and is not resent.
            case SkrillRefundClaimState.Completed when claim.Reference is not null:
                return claim.Reference;
            case SkrillRefundClaimState.Claimed:
                // Fall through to perform the refund.
                break;
            default:
                // An earlier attempt may have reached Skrill, and sending it again could pay
                // the same refund twice, so this stops and says so rather than guessing.
                throw new InvalidOperationException(
                    "An earlier attempt of this refund reached Skrill with an unknown outcome. " +
                    "Check the refund in the Skrill account before retrying; it is not sent again " +
                    "so it cannot be paid twice.");
        }

        // The prepare itself certainly never reached Skrill when it fails, because a refund
        // reaches Skrill only through execution. Releasing then is what lets an identical
        // retry succeed, which a claim left in place would prevent.
        string sessionId;
        try
        {
            sessionId = await this.client.PrepareRefundAsync(
                instruction.GatewayOrderId,
                AmountText(instruction.AmountMinor),
                ct).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None is used so that a cancelled call still releases the claim.
            // Otherwise cancellation would leave a claim that blocks every retry.
            await this.ledger.ReleaseRefundAsync(instruction.RefundId, CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }

        // From here on, an exception leaves the claim in place. A retry then meets the default
        // branch above and throws instead of executing again.
        SkrillRefundAnswer answer =
            await this.client.ExecuteRefundAsync(sessionId, ct).ConfigureAwait(false);

        SkrillTransactionStatus status = SkrillStatusCodes.Parse(answer.Status);
        // PendingReview counts as done because Skrill has taken the refund. It is recorded with
        // its reference and never sent again. A success answer with an empty reference falls
        // through to the final throw.
        if (status is SkrillTransactionStatus.Processed or SkrillTransactionStatus.PendingReview
            && answer.MbTransactionId is { Length: > 0 } reference)
        {
            // CancellationToken.None, as above: a cancelled call still records the reference.
            await this.ledger.CompleteRefundAsync(instruction.RefundId, reference, CancellationToken.None)
                .ConfigureAwait(false);
            return reference;
        }

        if (status == SkrillTransactionStatus.Failed)
        {
            // A refusal is final, so the claim is released: the host's next attempt at the
            // same refund is a new attempt with the same id, and is allowed to try again.
            // CancellationToken.None, as above, so that a cancelled call still releases it.
            await this.ledger.ReleaseRefundAsync(instruction.RefundId, CancellationToken.None)
                .ConfigureAwait(false);
            throw new SkrillApiException(
                "Skrill declined the refund (" + (answer.Error ?? "no error code") + ").");
        }

        // Any other answer leaves the claim in place, so this refund is not sent again
        // automatically.
        throw new SkrillApiException(
            "Skrill answered the refund without a usable result (" + (answer.Error ?? "no error code") + ").");
    }

    /// <inheritdoc />
    public Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        // A new handler is built for every call. It shares only the settings, the ledger and the
        // logger.
        var handler = new SkrillStatusNotificationHandler(settings, this.ledger, this.logger);
        return handler.HandleAsync(call, ct);
    }

    private async Task<GatewayPaymentStatus> ConfirmPaidAsync(
        string gatewayOrderId,
        IReadOnlyDictionary<string, string> fields,
        string? skrillId,
        string? rawStatus,
        CancellationToken ct)
    {
        fields.TryGetValue("currency", out string? currency);
        // The currency is compared ordinally with the account's alpha code, so a differently cased
        // code leaves the payment pending.
        if (!string.Equals(currency, settings.CurrencyAlpha, StringComparison.Ordinal)
            || !fields.TryGetValue("amount", out string? amount)
            || !TryMinorUnits(amount, out long amountMinor))
        {
            // A processed answer whose figures cannot be read as this account's cannot confirm
            // the payment, but it is also not disproof of one, so the payment stays pending.
            this.logger.LogWarning(
                "Skrill reports a processed payment whose amount or currency cannot be read; it stays pending.");
            return Pending(rawStatus);
        }

        // The order's own stored figures are the ones the host is charging. An order with no
        // stored figures is confirmed on the account currency alone, which was checked above.
        SkrillExpectedPayment? expected = await this.ledger.FindOrderAsync(gatewayOrderId, ct)
            .ConfigureAwait(false);
        // Overpayment and underpayment are treated alike. With 1000 stored and 1001 reported, the
        // payment stays pending.
        if (expected is not null
            && (expected.AmountMinor != amountMinor || expected.CurrencyAlpha != currency))
        {
            this.logger.LogWarning(
                "Skrill reports a processed payment for another amount than the order; it stays pending.");
            return Pending(rawStatus);
        }

        // The host receives the numeric currency code, the same form as CurrencyCode.
        return new GatewayPaymentStatus(
            GatewayPaymentState.Paid,
            skrillId,
            rawStatus,
            amountMinor,
            settings.CurrencyNumeric,
            null);
    }

    private static GatewayPaymentStatus Pending(string? rawStatus)
    {
        return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, rawStatus, null, null, null);
    }

    private bool TryMinorUnits(string text, out long amountMinor)
    {
        try
        {
            // Only format and overflow failures count as unreadable. Any other exception from the
            // conversion propagates.
            amountMinor = PluginMoney.ToMinorUnits(text, settings.CurrencyAlpha);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            amountMinor = 0;
            return false;
        }
    }

    /// <summary>
    /// The amount in the form Skrill compares. A value with nothing but zeros behind the point
    /// is sent as a whole number.
    /// </summary>
    private string AmountText(long amountMinor)
    {
        // For example, "12.00" is sent as "12", "12." is sent as "12", and "12.50" stays "12.50".
        // Text without a point is sent unchanged.
        string text = PluginMoney.ToDecimalText(amountMinor, settings.CurrencyAlpha);
        int point = text.IndexOf('.');
        if (point < 0 || text.AsSpan(point + 1).IndexOfAnyExcept('0') >= 0)
        {
            return text;
        }

        return text[..point];
    }

    private void EnsureAccountCurrency(string? currencyNumeric, string parameterName)
    {
        if (currencyNumeric is not null && !AcceptsCurrency(currencyNumeric))
        {
            throw new ArgumentException(
                "The currency is not the one this Skrill account charges.", parameterName);
        }
    }

    private static void ValidateOrderNumber(string orderNumber)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(orderNumber);
        // The length is counted in UTF-16 characters. Control characters are refused anywhere in
        // the number.
        if (orderNumber.Length > MaxTransactionIdLength
            || orderNumber.Any(char.IsControl))
        {
            throw new ArgumentException(
                "The order number is not a valid Skrill transaction id.", nameof(orderNumber));
        }
    }

    private static string RequireAddress(string? address, int maxLength, string name)
    {
        // The length is checked on the raw string before parsing. Addresses carrying user
        // information, and any scheme other than https, are refused.
        if (string.IsNullOrWhiteSpace(address)
            || address.Length > maxLength
            || !Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            || uri.UserInfo.Length > 0
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException(
                "The address is not an absolute https URL within Skrill's length limit.", name);
        }

        // The caller's string is returned rather than the parsed Uri, so the value sent is exactly
        // the one whose length was checked.
        return address;
    }

    /// <summary>
    /// The language Skrill expects is a two-letter code. A value that is not one is left
    /// unsent rather than rejected: a language is presentation, and an order carrying an odd
    /// one should still be payable.
    /// </summary>
    private static string? Language(string? language)
    {
        if (language is null || language.Length < 2)
        {
            return null;
        }

        // Only the first two characters are used. "de-DE" becomes "DE", "1x" is not sent, and "e"
        // is too short to send.
        string code = language[..2];
        // Only ASCII letters pass, so a code with accented letters is left unsent.
        if (!code.All(char.IsAsciiLetter))
        {
            return null;
        }

        return code.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Truncate(string text, int maxLength)
    {
        // The text is cut at maxLength characters with no marker added.
        return text.Length <= maxLength ? text : text[..maxLength];
    }
}

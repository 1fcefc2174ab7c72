using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Skrill.Enums;

namespace Renrelia.Hostpanel.Plugins.Skrill.Ledger;

/// <summary>
/// Idempotent state a Skrill payment needs across calls: the amount an order is expected to be charged,
/// the sending of each refund once, and the one processing of each status notification.
/// </summary>
/// <remarks>
/// Skrill exposes no payment reference to tie a charge, a refund and a
/// notification together, so that link has to be stored. Everything is keyed by a hash of the identifier,
/// never the raw one: an order number carries no length guarantee. Two different identifiers colliding
/// on a 128 bit prefix is not a practical concern.
/// </remarks>
internal sealed class SkrillLedger
{
    // Retention ages state out so an order that never appears again does not pin keys forever.
    private static readonly TimeSpan TimeToLive = PluginStoreLimits.MaxTimeToLive;
    /// <summary>
    /// Separate prefixes keep orders, refunds and notifications in their own key spaces, so the
    /// same identifier used in two roles never shares a key.
    /// </summary>
    private const string OrderPrefix = "order:";
    private const string RefundPrefix = "refund:";
    private const string NotificationPrefix = "notice:";

    // A refund marker is claimed before Skrill is called, so a process that dies mid-request -- or
    // a retry of the form -- never refunds twice even though Skrill has no refund identifier to make
    // the refund itself idempotent.
    private const string RefundStarted = "started";
    private const string RefundDonePrefix = "done:";

    // 16 bytes: collision odds far below any other risk.
    private const int HashHexLength = 32;

    private readonly IPluginStore _store;

    public SkrillLedger(IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>
    /// Overwrites any earlier record for the same order number. Example: 1050 minor units in EUR is
    /// stored as "1050:EUR".
    /// </summary>
    public Task RecordOrderAsync(string orderNumber, SkrillExpectedPayment expected, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);

        // "AMOUNT:CURRENCY", with amount as its invariant digit string. The separator cannot occur in
        // either field, so the pair parses back unambiguously.
        string value = expected.AmountMinor.ToString(CultureInfo.InvariantCulture) + ":" + expected.CurrencyAlpha;
        return SetAsync(Key(OrderPrefix, orderNumber), value, ct);
    }

    public async Task<SkrillExpectedPayment?> FindOrderAsync(string orderNumber, CancellationToken ct)
    {
        string? value = await _store.GetAsync(Key(OrderPrefix, orderNumber), ct);
        if (value is null)
        {
            return null;
        }

        // A missing or leading colon leaves no amount to read. NumberStyles.None also refuses
        // signs and spaces, so "-5:EUR" reads as absent.
        int separator = value.IndexOf(':');
        if (separator <= 0 || !long.TryParse(
                value.AsSpan(0, separator),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long minor))
        {
            // A record that no longer parses is treated as absent rather than guessed at: an unreadable
            // amount must never be compared against as if it were recorded zero.
            return null;
        }

        return new SkrillExpectedPayment(minor, value[(separator + 1)..]);
    }

    /// <summary>
    /// Claimed goes only to the caller whose write created the marker. A marker still at "started"
    /// gives Unresolved, because a caller that died and one still running look the same.
    /// </summary>
    public async Task<SkrillRefundClaim> ClaimRefundAsync(string refundId, CancellationToken ct)
    {
        string key = Key(RefundPrefix, refundId);
        string? existing = await _store.GetAsync(key, ct);
        if (existing is null)
        {
            bool won;
            if (_store is IPluginStoreAdvanced advanced)
            {
                won = await advanced.SetIfAbsentAsync(key, RefundStarted, TimeToLive, ct);
            }
            else
            {
                // Without an atomic store the claim falls back to a read followed by a write.
                won = await SetBasicAsync(key, RefundStarted, ct);
            }

            if (won)
            {
                return new SkrillRefundClaim(SkrillRefundClaimState.Claimed, null);
            }

            // The two reads only differ when another request won between them; the win is not re applied.
            existing = await _store.GetAsync(key, ct);
        }

        // Anything other than a done marker, including "started", is Unresolved.
        return existing is not null && existing.StartsWith(RefundDonePrefix, StringComparison.Ordinal)
            ? new SkrillRefundClaim(SkrillRefundClaimState.Completed, existing[RefundDonePrefix.Length..])
            : new SkrillRefundClaim(SkrillRefundClaimState.Unresolved, null);
    }

    public Task CompleteRefundAsync(string refundId, string reference, CancellationToken ct)
        => SetAsync(Key(RefundPrefix, refundId), RefundDonePrefix + reference, ct);

    /// <summary>
    /// Removes the marker whatever it holds, so the next claim can win again.
    /// </summary>
    public Task ReleaseRefundAsync(string refundId, CancellationToken ct)
        => _store.RemoveAsync(Key(RefundPrefix, refundId), ct);

    /// <summary>
    /// Claims one notification: true only for the first time this exact status is seen for this order.
    /// </summary>
    public async Task<bool> MarkNotificationAsync(string orderNumber, string status, CancellationToken ct)
    {
        string key = Key(NotificationPrefix, orderNumber + "|" + status);

        return _store is IPluginStoreAdvanced advanced
            ? await advanced.SetIfAbsentAsync(key, "1", TimeToLive, ct)
            : await SetBasicAsync(key, "1", ct);
    }

    /// <summary>
    /// Gives a claim back. Called only when applying it failed, so Skrill's re-delivery is processed again
    /// instead of being mistaken for a duplicate of the attempt that failed.
    /// </summary>
    public Task UnmarkNotificationAsync(string orderNumber, string status, CancellationToken ct)
        => _store.RemoveAsync(Key(NotificationPrefix, orderNumber + "|" + status), ct);

    /// <summary>
    /// Only the advanced store takes the retention. Keys written to a basic store carry no expiry
    /// from here.
    /// </summary>
    private Task SetAsync(string key, string value, CancellationToken ct)
        => _store is IPluginStoreAdvanced advanced
            ? advanced.SetAsync(key, value, TimeToLive, ct)
            : _store.SetAsync(key, value, ct);

    /// <summary>
    /// Returns false whenever any value already exists, whatever that value is.
    /// </summary>
    private async Task<bool> SetBasicAsync(string key, string value, CancellationToken ct)
    {
        if (await _store.GetAsync(key, ct) is not null)
        {
            return false;
        }

        await _store.SetAsync(key, value, ct);
        return true;
    }

    /// <summary>
    /// A null or empty identifier throws before hashing. SHA-256 gives 64 uppercase hex characters,
    /// and the first 32 (16 bytes) are kept.
    /// </summary>
    private static string Key(string prefix, string identifier)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identifier)));
        return prefix + hash[..HashHexLength];
    }
}

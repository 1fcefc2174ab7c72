using Renrelia.Hostpanel.Plugins.Skrill.Enums;

namespace Renrelia.Hostpanel.Plugins.Skrill.Ledger;

/// <summary>The result of trying to win the right to send one refund.</summary>
/// <param name="State">Whether the caller may refund, must stop, or cannot tell.</param>
/// <param name="Reference">Skrill's reference of the earlier refund; only set for
/// <see cref="SkrillRefundClaimState.Completed"/>.</param>
internal sealed record SkrillRefundClaim(SkrillRefundClaimState State, string? Reference);

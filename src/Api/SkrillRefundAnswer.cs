namespace Renrelia.Hostpanel.Plugins.Skrill.Api;

/// <summary>What Skrill said about an executed refund.</summary>
internal sealed record SkrillRefundAnswer(
    string? Status,
    string? MbTransactionId,
    string? Error);

namespace Renrelia.Hostpanel.Plugins.Skrill.Api;

/// <summary>The hosts the gateway talks to.</summary>
internal sealed record SkrillEndpoints(Uri Payment, Uri Query, Uri Refund)
{
    /// <summary>The production endpoints.</summary>
    public static SkrillEndpoints Production { get; } = new(
        new Uri("https://pay.skrill.com/"),
        new Uri("https://www.skrill.com/app/query.pl"),
        new Uri("https://www.skrill.com/app/refund.pl"));
}

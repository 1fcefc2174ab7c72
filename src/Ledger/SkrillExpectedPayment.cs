namespace Renrelia.Hostpanel.Plugins.Skrill.Ledger;

/// <summary>
/// One order's expected figures, in minor units of its account's currency.
/// </summary>
internal sealed record SkrillExpectedPayment(long AmountMinor, string CurrencyAlpha);

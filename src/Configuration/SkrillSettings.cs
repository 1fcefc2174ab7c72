using Hostpanel.Sdk.Plugins.Diagnostics;
using Renrelia.Hostpanel.Plugins.Skrill.Enums;

namespace Renrelia.Hostpanel.Plugins.Skrill.Configuration;

/// <summary>
/// One configured Skrill merchant account, everything a charge or refund needs.
/// </summary>
/// <param name="MerchantEmail">pay_to_email: the account paid out to. Compared case-insensitively.</param>
/// <param name="SecretWord">Part of every signature, so it is a secret to redact.</param>
/// <param name="ApiPassword">The separate API password; non empty by configuration rule.</param>
/// <param name="CurrencyAlpha">Upper cased ISO 4217 code.</param>
/// <param name="CurrencyNumeric">
/// The numeric form of the currency, resolved once here rather than per call.
/// </param>
/// <param name="MerchantId">Optional second proof, checked against each notification.</param>
/// <param name="Signature">Which digest status notifications are signed with.</param>
internal sealed record SkrillSettings(
    [property: SecretMember]
    string MerchantEmail,
    [property: SecretMember]
    string SecretWord,
    [property: SecretMember]
    string ApiPassword,
    string CurrencyAlpha,
    string CurrencyNumeric,
    string? MerchantId,
    SkrillSignatureKind Signature);

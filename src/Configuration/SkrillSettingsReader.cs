/*
 * Builds a validated SkrillSettings from configuration and throws InvalidOperationException at the
 * first missing or malformed value. Every key goes through Optional, which trims the value and
 * turns blank into null, and Require adds the required check. The currency is upper-cased and
 * resolved to its numeric code through SkrillCurrencies, a merchant id must be ASCII digits, and
 * the signature kind defaults to MD5.
 */
using Microsoft.Extensions.Configuration;
using Renrelia.Hostpanel.Plugins.Skrill.Enums;

namespace Renrelia.Hostpanel.Plugins.Skrill.Configuration;

/// <summary>
/// Reads and validates the <c>integration:skrill</c> section of the plugin's configuration.
/// </summary>
internal static class SkrillSettingsReader
{
    private const int MaxMerchantEmailLength = 50;
    private const int MaxMerchantIdLength = 20;

    private const string Sha256Value = "sha256";
    private const string Md5Value = "md5";

    public static SkrillSettings Read(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        string merchantEmail = Require(configuration, SkrillSettingKeys.MerchantEmail);
        if (merchantEmail.Length > MaxMerchantEmailLength || !LooksLikeEmail(merchantEmail))
        {
            throw Invalid(SkrillSettingKeys.MerchantEmail);
        }

        string secretWord = Require(configuration, SkrillSettingKeys.SecretWord);
        string apiPassword = Require(configuration, SkrillSettingKeys.ApiPassword);

        // Upper-casing before the lookup means "eur" is stored as "EUR", and TryGetNumeric refuses
        // anything that is not three letters or not in its table.
        string currencyAlpha = Require(configuration, SkrillSettingKeys.Currency).ToUpperInvariant();
        if (!SkrillCurrencies.TryGetNumeric(currencyAlpha, out string numeric))
        {
            throw Invalid(SkrillSettingKeys.Currency);
        }

        string? merchantId = Optional(configuration, SkrillSettingKeys.MerchantId);
        // The merchant id is optional, but when present it must be at most 20 characters and all
        // ASCII digits, such as "123456".
        if (merchantId is not null
            && (merchantId.Length > MaxMerchantIdLength || !merchantId.All(char.IsAsciiDigit)))
        {
            throw Invalid(SkrillSettingKeys.MerchantId);
        }

        // A missing setting means MD5. The match is case-sensitive after trimming, so "SHA256"
        // throws.
        SkrillSignatureKind signature = Optional(configuration, SkrillSettingKeys.Signature) switch
        {
            null or Md5Value => SkrillSignatureKind.Md5,
            Sha256Value => SkrillSignatureKind.Sha256,
            _ => throw Invalid(SkrillSettingKeys.Signature),
        };

        return new SkrillSettings(
            MerchantEmail: merchantEmail,
            SecretWord: secretWord,
            ApiPassword: apiPassword,
            CurrencyAlpha: currencyAlpha,
            CurrencyNumeric: numeric,
            MerchantId: merchantId,
            Signature: signature);
    }

    private static string Require(IConfiguration configuration, string key)
        => Optional(configuration, key)
           ?? throw new InvalidOperationException($"The Skrill setting '{key}' is required.");

    private static string? Optional(IConfiguration configuration, string key)
    {
        // Keys sit under "integration" and the plugin id, joined with colons, the configuration
        // section separator.
        string? value = configuration["integration:" + SkrillSettingKeys.PluginId + ":" + key];
        // A whitespace-only value counts as absent, so Require reports it as required rather than
        // invalid.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static InvalidOperationException Invalid(string key)
        => new($"The Skrill setting '{key}' is not valid.");

    /// <summary>
    /// Shape-only: exactly one @ with something on both sides. Whether the address is deliverable is
    /// for Skrill to refuse, the same as any other wrong merchant email.
    /// </summary>
    private static bool LooksLikeEmail(string value)
    {
        int at = value.IndexOf('@');
        // at > 0 needs a local part, matching LastIndexOf keeps the @ unique, and at < Length - 1
        // needs a domain, so "a@" and "@b" both fail.
        return at > 0
               && at == value.LastIndexOf('@')
               && at < value.Length - 1
               && !value.Any(static character => char.IsWhiteSpace(character) || char.IsControl(character));
    }
}

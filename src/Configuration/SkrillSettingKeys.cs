/*
 * Holds the plugin's identifier and the text keys for its settings; changing a value changes the
 * key itself, not just a name in code.
 */
namespace Renrelia.Hostpanel.Plugins.Skrill.Configuration;

internal static class SkrillSettingKeys
{
    public const string PluginId = "skrill";

    public const string MerchantEmail = "merchantEmail";
    public const string SecretWord = "secretWord";
    public const string ApiPassword = "apiPassword";
    public const string Currency = "currency";

    public const string MerchantId = "merchantId";
    public const string Signature = "signature";
}

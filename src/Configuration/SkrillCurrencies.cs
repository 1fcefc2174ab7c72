using System.Collections.Frozen;

namespace Renrelia.Hostpanel.Plugins.Skrill.Configuration;

/// <summary>
/// ISO 4217 currencies paired with their numeric code.
/// </summary>
/// <remarks>
/// Keyed by alphabetic code: the admin types the alphabetic code they see on the merchant account.
/// </remarks>
internal static class SkrillCurrencies
{
    /// <summary>Alphabetic code to the numeric code Skrill's signature uses.</summary>
    public static readonly FrozenDictionary<string, string> NumericByAlpha =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AED"] = "784", // United Arab Emirates dirham
            ["AUD"] = "036", // Australian dollar
            ["BHD"] = "048", // Bahraini dinar
            ["BRL"] = "986", // Brazilian real
            ["CAD"] = "124", // Canadian dollar
            ["CHF"] = "756", // Swiss franc
            ["COP"] = "170", // Colombian peso
            ["CZK"] = "203", // Czech koruna
            ["DKK"] = "208", // Danish krone
            ["EUR"] = "978", // euro
            ["GBP"] = "826", // pound sterling
            ["HKD"] = "344", // Hong Kong dollar
            ["HUF"] = "348", // Hungarian forint
            ["ILS"] = "376", // Israeli new shekel
            ["INR"] = "356", // Indian rupee
            ["ISK"] = "352", // Icelandic krona
            ["JOD"] = "400", // Jordanian dinar
            ["JPY"] = "392", // Japanese yen
            ["KES"] = "404", // Kenyan shilling
            ["KRW"] = "410", // South Korean won
            ["KWD"] = "414", // Kuwaiti dinar
            ["MAD"] = "504", // Moroccan dirham
            ["MXN"] = "484", // Mexican peso
            ["MYR"] = "458", // Malaysian ringgit
            ["NOK"] = "578", // Norwegian krone
            ["NZD"] = "554", // New Zealand dollar
            ["OMR"] = "512", // Omani rial
            ["PEN"] = "604", // Peruvian sol
            ["PHP"] = "608", // Philippine peso
            ["PLN"] = "985", // Polish zloty
            ["QAR"] = "634", // Qatari riyal
            ["RON"] = "946", // Romanian leu
            ["RSD"] = "941", // Serbian dinar
            ["RUB"] = "643", // Russian ruble
            ["SAR"] = "682", // Saudi riyal
            ["SEK"] = "752", // Swedish krona
            ["SGD"] = "702", // Singapore dollar
            ["THB"] = "764", // Thai baht
            ["TND"] = "788", // Tunisian dinar
            ["TRY"] = "949", // Turkish lira
            ["TWD"] = "901", // New Taiwan dollar
            ["USD"] = "840", // United States dollar
            ["ZAR"] = "710", // South African rand
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Returns the numeric code for an alphabetic one, false when it is not one this class carries.
    /// </summary>
    public static bool TryGetNumeric(string? alpha, out string numeric)
    {
        // Assigned first so the out value is defined on every false return.
        numeric = string.Empty;
        // Anything that is not exactly three characters is refused without a lookup.
        if (alpha is null || alpha.Length != 3)
        {
            return false;
        }

        // Upper-casing lets "eur" find "EUR", because the dictionary compares ordinally.
        if (!NumericByAlpha.TryGetValue(alpha.ToUpperInvariant(), out string? value))
        {
            return false;
        }

        // Codes are strings so leading zeros survive. AUD gives "036", which would become 36 as a
        // number.
        numeric = value;
        return true;
    }
}

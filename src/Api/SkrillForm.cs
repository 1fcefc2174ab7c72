using System.Net;

namespace Renrelia.Hostpanel.Plugins.Skrill.Api;

/// <summary>Reads and writes <c>application/x-www-form-urlencoded</c> bodies.</summary>
internal static class SkrillForm
{
    /// <summary>Answers Skrill returns are far smaller than this; the cap stops a runaway body.</summary>
    public const int MaxFields = 64;

    public const int MaxNameLength = 64;
    public const int MaxValueLength = 1024;

    /// <summary>
    /// Parses a form body. Returns <c>false</c> when the body holds something that could not
    /// be a form answer, rather than a partial result.
    /// </summary>
    public static bool TryParse(string text, out IReadOnlyDictionary<string, string> fields)
    {
        ArgumentNullException.ThrowIfNull(text);

        var collected = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty entries are dropped, so "a=1&&b=2" reads two fields. Empty text reads as success
        // with no fields.
        var pairs = text.Trim().Split('&', StringSplitOptions.RemoveEmptyEntries);

        foreach (var pair in pairs)
        {
            // The check comes before a pair is added, so 64 fields pass and a 65th refuses the
            // whole body.
            if (collected.Count == MaxFields)
            {
                fields = collected;
                return false;
            }

            var separator = pair.IndexOf('=');
            // A pair without '=' is a name with an empty value.
            var name = WebUtility.UrlDecode(separator < 0 ? pair : pair[..separator]);
            var value = separator < 0 ? string.Empty : WebUtility.UrlDecode(pair[(separator + 1)..]);

            // Control characters are checked after decoding, so an encoded newline is refused too.
            // A repeated name refuses the body rather than picking one value.
            if (name.Length is 0 or > MaxNameLength ||
                value.Length > MaxValueLength ||
                name.Any(char.IsControl) ||
                value.Any(char.IsControl) ||
                !collected.TryAdd(name, value))
            {
                fields = collected;
                return false;
            }
        }

        fields = collected;
        return true;
    }
}

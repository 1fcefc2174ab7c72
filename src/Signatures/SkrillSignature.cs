using System.Security.Cryptography;
using System.Text;
using Renrelia.Hostpanel.Plugins.Skrill.Enums;

namespace Renrelia.Hostpanel.Plugins.Skrill.Signatures;

/// <summary>
/// The fields covered by a Skrill signature, before the secret is taken into account.
/// </summary>
/// <param name="MerchantId">The merchant account's id as posted.</param>
/// <param name="TransactionId">The host's order number.</param>
/// <param name="MbAmount">The amount as posted.</param>
/// <param name="MbCurrency">The currency code as posted.</param>
/// <param name="Status">The status as posted.</param>
internal sealed record SkrillSignedFields(
    string MerchantId,
    string TransactionId,
    string MbAmount,
    string MbCurrency,
    string Status);

/// <summary>
/// Computes and checks Skrill status-feedback signatures. The secret word enters the signed
/// string as the upper-case MD5 of the secret.
/// </summary>
internal static class SkrillSignature
{
    /// <summary>
    /// The expected signature for a feedback, upper-case hexadecimal as Skrill writes it.
    /// </summary>
    public static string Compute(
        SkrillSignatureKind kind,
        string secretWord,
        SkrillSignedFields fields)
    {
        ArgumentNullException.ThrowIfNull(secretWord);
        ArgumentNullException.ThrowIfNull(fields);

        // The secret is hashed on its own, and its upper-case hex digest is what enters the signed
        // string.
        string md5OfSecret = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(secretWord)));

        // The order and the absence of separators are fixed. Changing either changes every
        // signature.
        string signed = fields.MerchantId
            + fields.TransactionId
            + md5OfSecret
            + fields.MbAmount
            + fields.MbCurrency
            + fields.Status;

        byte[] material = Encoding.UTF8.GetBytes(signed);
        byte[] digest = kind switch
        {
            SkrillSignatureKind.Md5 => MD5.HashData(material),
            SkrillSignatureKind.Sha256 => SHA256.HashData(material),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The signature kind is not defined."),
        };

        // Convert.ToHexString writes upper-case hex.
        return Convert.ToHexString(digest);
    }

    /// <summary>
    /// Whether the posted signature is the one this feedback deserves. Compared
    /// constant-time, so a wrong guess is not short-circuited on its first differing byte.
    /// </summary>
    public static bool Verify(
        SkrillSignatureKind kind,
        string secretWord,
        SkrillSignedFields fields,
        string posted)
    {
        // An empty or missing signature fails before any hashing.
        if (string.IsNullOrEmpty(posted))
        {
            return false;
        }

        string expected = Compute(kind, secretWord, fields);

        byte[] expectedBytes = Encoding.ASCII.GetBytes(expected);
        // The posted value is upper-cased so that lower-case hex still matches. FixedTimeEquals
        // returns false when the lengths differ.
        byte[] postedBytes = Encoding.ASCII.GetBytes(posted.ToUpperInvariant());
        return CryptographicOperations.FixedTimeEquals(expectedBytes, postedBytes);
    }
}

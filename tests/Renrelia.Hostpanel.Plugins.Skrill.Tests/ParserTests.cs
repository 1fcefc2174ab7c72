/*
 * Covers the readers of Skrill's replies: the form parser used on bodies posted to Skrill and on
 * status reports, the XML reader used on API answers, and the filter that lets only short
 * upper-case error codes through.
 */
using Renrelia.Hostpanel.Plugins.Skrill.Api;

namespace Renrelia.Hostpanel.Plugins.Skrill.Tests;

/// <summary>The readers of Skrill's answers that every job rests on.</summary>
public sealed class ParserTests
{
    /// <summary>
    /// A repeated key, an encoded line feed in a value, and one field over SkrillForm.MaxFields
    /// each refuse the whole body.
    /// </summary>
    public static TheoryData<string> RefusedForms => new()
    {
        "a=1&a=2",
        "a=1%0A2",
        string.Join('&', Enumerable.Range(0, SkrillForm.MaxFields + 1).Select(i => "f" + i + "=1")),
    };

    [Theory]
    [MemberData(nameof(RefusedForms))]
    public void SkrillForm_RefusesTheWholeBody(string body)
    {
        Assert.False(SkrillForm.TryParse(body, out _));
    }

    [Fact]
    public void SkrillXml_FindsTheErrorAtAnyDepthAndKeepsItOutOfTheFields()
    {
        // error_msg is found two levels below error and trimmed; the error subtree adds nothing to
        // the fields, so only sid is left.
        var (fields, error) = SkrillXml.Read(
            "<response><sid>abc</sid><error><detail><error_msg> NO_FUNDS </error_msg></detail></error></response>");

        Assert.Equal("NO_FUNDS", error);
        Assert.Equal(["sid"], fields.Keys);
    }

    [Fact]
    public void SkrillXml_RefusesADocumentTypeDeclaration()
    {
        // An entity is declared and used, so reading it has to throw instead of expanding it.
        Assert.Throws<SkrillApiException>(() => SkrillXml.Read(
            "<!DOCTYPE r [<!ENTITY e \"x\">]><response><sid>&e;</sid></response>"));
    }

    [Theory]
    [InlineData("CANNOT_LOGIN", "CANNOT_LOGIN")]
    [InlineData("", "UNRECOGNISED_ERROR")]
    [InlineData("card 4111111111111111", "UNRECOGNISED_ERROR")]
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZ_ABCDEFGHIJKLMN", "UNRECOGNISED_ERROR")]
    public void SafeCode_PassesOnlyShortUpperCaseCodes(string code, string expected)
    {
        // Empty text, text with lower case, spaces and digits, and a 41-character code all come
        // back as UNRECOGNISED_ERROR.
        Assert.Equal(expected, SkrillClient.SafeCode(code));
    }
}

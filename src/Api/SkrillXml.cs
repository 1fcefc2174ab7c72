using System.Xml;

namespace Renrelia.Hostpanel.Plugins.Skrill.Api;

/// <summary>Reads the XML Skrill answers refund calls in.</summary>
internal static class SkrillXml
{
    private const string ErrorElement = "error";
    private const string ErrorMessageElement = "error_msg";

    /// <summary>Answers Skrill returns are far smaller than this; the cap stops a runaway body.</summary>
    private const long MaxCharacters = 64L * 1024;

    /// <summary>Returns the payload elements and the error text when Skrill refused.</summary>
    public static (IReadOnlyDictionary<string, string> Fields, string? Error) Read(string xml)
    {
        ArgumentNullException.ThrowIfNull(xml);

        // With DTDs prohibited and no resolver, a document declaring entities raises XmlException,
        // which is rethrown as SkrillApiException.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxCharacters,
            IgnoreComments = true,
            IgnoreWhitespace = true,
        };

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        string? error = null;

        try
        {
            using var stringReader = new StringReader(xml);
            using var reader = XmlReader.Create(stringReader, settings);

            // Fields are the direct children of the root element. Given
            // <response><sid>x</sid></response>, the result is sid = "x".
            reader.MoveToContent();
            var payloadDepth = reader.Depth;
            reader.Read();

            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == ErrorMessageElement)
                {
                    // The error text is kept apart and never added to the payload; the outer
                    // error element is skipped as a payload field too.
                    var text = reader.ReadElementContentAsString().Trim();
                    // error_msg is found at any depth, and the first one wins.
                    error ??= text;
                    // Reading the content already moved past the element's end tag, so no further
                    // Read is needed.
                    continue;
                }

                if (reader.NodeType == XmlNodeType.Element &&
                    reader.Depth == payloadDepth + 1 &&
                    reader.LocalName != ErrorElement)
                {
                    var name = reader.LocalName;
                    // An element with child elements makes this throw XmlException, so such a body
                    // is refused whole.
                    var value = reader.ReadElementContentAsString().Trim();
                    // A repeated element keeps its first value.
                    fields.TryAdd(name, value);
                    continue;
                }

                reader.Read();
            }
        }
        catch (XmlException)
        {
            throw new SkrillApiException("Skrill answered with a document that is not well formed XML.");
        }

        return (fields, error);
    }
}

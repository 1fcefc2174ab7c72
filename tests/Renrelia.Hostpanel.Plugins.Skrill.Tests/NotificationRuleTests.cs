/*
 * Sends hand-built status reports to the plugin's "/status" route and checks the status and code
 * of each refusal. Report builds a signed form for order 1001, with one field changed or dropped.
 * OrderedAsync first creates that order, so only the check under test can fail. The harness's
 * OrdersRead shows whether a report got through far enough to ask the panel to read the order.
 */
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Skrill.Enums;
using Renrelia.Hostpanel.Plugins.Skrill.Signatures;

namespace Renrelia.Hostpanel.Plugins.Skrill.Tests;

/// <summary>Which status reports are refused, and that each status is applied once.</summary>
public sealed class NotificationRuleTests
{
    /// <summary>
    /// Each body has to be refused before any check: an empty body, a 16 KiB padding field, a
    /// trailing 0xFF byte (never valid UTF-8), and a report with no status field.
    /// </summary>
    public static TheoryData<byte[]> MalformedBodies => new()
    {
        Array.Empty<byte>(),
        Report(field: "padding", value: new string('x', 16 * 1024)),
        Report().Append((byte)0xFF).ToArray(),
        Report(field: "status", value: null),
    };

    [Theory]
    [InlineData(PluginArea.Gateway, PluginRouteMethod.Get, "/status")]
    [InlineData(PluginArea.Gateway, PluginRouteMethod.Post, "/status/")]
    [InlineData((PluginArea)2, PluginRouteMethod.Post, "/status")]
    public async Task AnotherRouteIsNotFound(PluginArea area, PluginRouteMethod method, string route)
    {
        Assert.Equal(404, (await PostAsync(new Harness(), Report(), route, area, method)).Status);
    }

    [Theory]
    [MemberData(nameof(MalformedBodies))]
    public async Task AnUnreadableBodyIsMalformed(byte[] body)
    {
        PluginReply reply = await PostAsync(await OrderedAsync(), body);

        Assert.Equal((400, "SKRILL_NOTIFICATION_MALFORMED"), (reply.Status, reply.Code));
    }

    /// <summary>The reports are signed in lower-case hex; a null field changes nothing.</summary>
    [Theory]
    [InlineData(null, false, null, null, 200, null)]
    [InlineData(null, false, "md5sig", "00", 403, "SKRILL_SIGNATURE_INVALID")]
    [InlineData(null, false, "md5sig", null, 403, "SKRILL_SIGNATURE_INVALID")]
    [InlineData("signature=sha256", true, null, null, 200, null)]
    [InlineData("signature=sha256", false, null, null, 403, "SKRILL_SIGNATURE_INVALID")]
    [InlineData(null, false, "merchant_id", "87654321", 403, "SKRILL_MERCHANT_MISMATCH")]
    [InlineData(null, false, "pay_to_email", "other@example.test", 403, "SKRILL_MERCHANT_MISMATCH")]
    [InlineData(null, false, "transaction_id", "1002", 400, "SKRILL_ORDER_UNKNOWN")]
    [InlineData(null, false, "amount", "12.49", 400, "SKRILL_AMOUNT_MISMATCH")]
    [InlineData(null, false, "currency", "USD", 400, "SKRILL_AMOUNT_MISMATCH")]
    public async Task EachCheckRefusesWithItsCode(
        string? setting, bool sha256, string? field, string? value, int status, string? code)
    {
        Harness harness = await OrderedAsync(setting);

        PluginReply reply = await PostAsync(harness, Report(sha256, field, value));

        Assert.Equal((status, code), (reply.Status, reply.Code));
        // Only an accepted report leads to an order read.
        Assert.Equal(status == 200 ? ["1001"] : [], harness.OrdersRead);
    }

    [Fact]
    public async Task ARepeatedReportIsAnsweredOkWithoutAnotherRead()
    {
        Harness harness = await OrderedAsync();

        await PostAsync(harness, Report());
        // A second identical report still gets 200, but OrdersRead keeps a single entry.
        PluginReply repeat = await PostAsync(harness, Report());

        Assert.Equal(200, repeat.Status);
        Assert.Single(harness.OrdersRead);
    }

    [Fact]
    public async Task AFailedPanelReadLetsTheRedeliveryThrough()
    {
        Harness harness = await OrderedAsync();
        harness.ReadFailure = new TimeoutException();

        // The read failure propagates out of HandleAsync instead of being turned into a reply.
        await Assert.ThrowsAsync<TimeoutException>(() => PostAsync(harness, Report()));
        harness.ReadFailure = null;
        PluginReply redelivery = await PostAsync(harness, Report());

        Assert.Equal(200, redelivery.Status);
        // One read for the failed attempt and one for the redelivery, so a report whose read
        // failed is not treated as already applied.
        Assert.Equal(2, harness.OrdersRead.Count);
    }

    private static async Task<Harness> OrderedAsync(string? setting = null)
    {
        var harness = setting is null ? new Harness() : new Harness(null, setting);
        await harness.Plugin.CreatePaymentAsync(Harness.Instruction(), default);
        return harness;
    }

    private static Task<PluginReply> PostAsync(
        Harness harness,
        byte[] body,
        string route = "/status",
        PluginArea area = PluginArea.Gateway,
        PluginRouteMethod method = PluginRouteMethod.Post)
        => harness.Plugin.HandleAsync(harness.Call(route, body, area, method), default);

    /// <summary>
    /// A report for order 1001 of 12.50 EUR with one field set (null drops it), then signed in
    /// lower-case hex unless that field is the signature itself.
    /// </summary>
    private static byte[] Report(bool sha256 = false, string? field = null, string? value = null)
    {
        // Fields for order 1001 paid 12.50 EUR, status 2, to the harness merchant.
        var fields = new Dictionary<string, string?>
        {
            ["pay_to_email"] = Harness.Email,
            ["merchant_id"] = Harness.MerchantId,
            ["transaction_id"] = "1001",
            ["mb_transaction_id"] = "5001",
            ["mb_amount"] = "12.50",
            ["mb_currency"] = "EUR",
            ["amount"] = "12.50",
            ["currency"] = "EUR",
            ["status"] = "2",
        };
        if (field is not null)
        {
            fields[field] = value;
        }

        string signatureField = sha256 ? "sha2sig" : "md5sig";
        // If the test set the signature field itself, even to null, it is not recomputed; a null
        // value is then dropped below.
        if (!fields.ContainsKey(signatureField))
        {
            // The digest takes the merchant, order and status from the form, but always "12.50"
            // and "EUR", and is lower-cased after computing.
            fields[signatureField] = SkrillSignature.Compute(
                sha256 ? SkrillSignatureKind.Sha256 : SkrillSignatureKind.Md5,
                Harness.SecretWord,
                new SkrillSignedFields(fields["merchant_id"]!, fields["transaction_id"]!, "12.50", "EUR", fields["status"]!))
                .ToLowerInvariant();
        }

        // Null fields are left out and each value is percent-encoded, giving for example
        // "status=2&md5sig=...".
        return Encoding.UTF8.GetBytes(string.Join('&', fields
            .Where(pair => pair.Value is not null)
            .Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value!))));
    }
}

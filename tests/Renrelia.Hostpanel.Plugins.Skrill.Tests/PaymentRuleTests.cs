/*
 * Checks the Skrill payment plugin's rules through a Harness and a ScriptedSkrill that records
 * every form it is sent and answers with scripted replies. Bad settings make building the Harness
 * throw. Bad payment starts are refused before any form is recorded or any order reaches the
 * ledger. A started payment's status query reads as Paid only when every figure in the answer
 * matches the stored order. Unknown orders and failed queries read as Pending rather than
 * throwing.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Skrill.Api;
using Renrelia.Hostpanel.Plugins.Skrill.Ledger;
using static Renrelia.Hostpanel.Plugins.Skrill.Tests.ScriptedSkrill;

namespace Renrelia.Hostpanel.Plugins.Skrill.Tests;

/// <summary>The settings, payment start and status read rules.</summary>
public sealed class PaymentRuleTests
{
    /// <summary>
    /// Each instruction breaks one rule: a currency given as digits, a 101-character order number,
    /// a control character inside the order number, a plain http return URL, an overlong return URL
    /// and a zero amount.
    /// </summary>
    public static TheoryData<PaymentInstruction> RefusedInstructions => new()
    {
        Harness.Instruction() with { Currency = "840" },
        Harness.Instruction(new string('1', 101)),
        Harness.Instruction("10\u000101"),
        Harness.Instruction() with { ReturnUrl = "http://panel.example.test/return" },
        Harness.Instruction() with { ReturnUrl = "https://panel.example.test/" + new string('a', 220) },
        Harness.Instruction(amountMinor: 0),
    };

    /// <summary>
    /// Each row sets one bad value, such as an empty email, a whitespace-only secret word, a
    /// malformed address, an unknown currency or a non-numeric merchant id, and building the
    /// Harness must already throw.
    /// </summary>
    [Theory]
    [InlineData("merchantEmail=")]
    [InlineData("secretWord=  ")]
    [InlineData("merchantEmail=a@@b")]
    [InlineData("currency=XYZ")]
    [InlineData("merchantId=12a")]
    [InlineData("signature=SHA256")]
    public void Settings_AreRefused(string setting)
    {
        Assert.Throws<InvalidOperationException>(() => new Harness(null, setting));
    }

    [Theory]
    [MemberData(nameof(RefusedInstructions))]
    public async Task StartPayment_RefusesBeforeStoringOrSending(PaymentInstruction instruction)
    {
        // The scripted reply would let a start succeed, so the exception can only come from the
        // instruction itself.
        var skrill = new ScriptedSkrill(_ => Reply("abc"));
        var harness = new Harness(skrill);

        await Assert.ThrowsAnyAsync<ArgumentException>(() => harness.Plugin.CreatePaymentAsync(instruction, default));

        // An empty form list and a missing ledger order show that validation runs before anything
        // is stored or sent.
        Assert.Empty(skrill.Forms);
        Assert.Null(await new SkrillLedger(harness.Store).FindOrderAsync(instruction.OrderNumber, default));
    }

    [Fact]
    public async Task StartPayment_SendsTheAccountsFields()
    {
        var skrill = new ScriptedSkrill(_ => Reply("abc123"));
        var harness = new Harness(skrill);

        await harness.Plugin.CreatePaymentAsync(
            Harness.Instruction(amountMinor: 1200) with { Currency = null, Language = "de-DE" }, default);

        // 1200 minor units reach the form as 12, a null currency falls back to EUR, and de-DE is
        // sent as DE. The order number 1001 is carried in detail1_text, and prepare_only marks the
        // request as a session start.
        var form = Assert.Single(skrill.Forms);
        Assert.Equal(Harness.Email, form["pay_to_email"]);
        Assert.Equal("EUR", form["currency"]);
        Assert.Equal("12", form["amount"]);
        Assert.Equal(Harness.CallbackBase + "/status", form["status_url"]);
        Assert.Equal("DE", form["language"]);
        Assert.Equal("1001", form["detail1_text"]);
        Assert.Equal("1", form["prepare_only"]);
    }

    [Fact]
    public async Task StartPayment_ThrowsWhenSkrillAnswersNoSession()
    {
        // An HTML page in place of a session id must raise SkrillApiException rather than start a
        // payment.
        var harness = new Harness(new ScriptedSkrill(_ => Reply("<html>Service unavailable</html>")));

        await Assert.ThrowsAsync<SkrillApiException>(() => harness.Plugin.CreatePaymentAsync(Harness.Instruction(), default));
    }

    /// <summary>
    /// Only the third row matches order 1001, the merchant's email, the exact 12.50 amount and EUR,
    /// so only it reads as Paid. Any single mismatch leaves Pending, and the negative statuses read
    /// as Failed whatever else the answer holds.
    /// </summary>
    [Theory]
    [InlineData("transaction_id=1002&pay_to_email=merchant%40example.test&status=2&amount=12.50&currency=EUR", GatewayPaymentState.Pending)]
    [InlineData("transaction_id=1001&pay_to_email=other%40example.test&status=2&amount=12.50&currency=EUR", GatewayPaymentState.Pending)]
    [InlineData("transaction_id=1001&pay_to_email=merchant%40example.test&status=2&amount=12.50&currency=EUR", GatewayPaymentState.Paid)]
    [InlineData("transaction_id=1001&pay_to_email=merchant%40example.test&status=2&amount=12.51&currency=EUR", GatewayPaymentState.Pending)]
    [InlineData("transaction_id=1001&pay_to_email=merchant%40example.test&status=2&amount=12.50&currency=USD", GatewayPaymentState.Pending)]
    [InlineData("transaction_id=1001&status=-1", GatewayPaymentState.Failed)]
    [InlineData("transaction_id=1001&status=-2", GatewayPaymentState.Failed)]
    [InlineData("transaction_id=1001&status=-3", GatewayPaymentState.Failed)]
    public async Task ReadStatus_BelievesOnlyThisOrdersExactFigures(string answer, GatewayPaymentState expected)
    {
        // Forms carrying prepare_only start the payment and get a session id. Every other form is
        // the status query and gets the OK header line followed by the row's answer.
        var harness = new Harness(new ScriptedSkrill(
            form => Reply(form.ContainsKey("prepare_only") ? "abc" : "200\t\tOK\n" + answer)));
        await harness.Plugin.CreatePaymentAsync(Harness.Instruction(), default);

        Assert.Equal(expected, (await harness.Plugin.GetStatusAsync("1001", default)).State);
    }

    [Fact]
    public async Task ReadStatus_StaysPendingForAnUnknownOrderOrAFailedQuery()
    {
        // Order 9999 was never started, so there is nothing to match and the state stays Pending.
        Assert.Equal(GatewayPaymentState.Pending, (await new Harness().Plugin.GetStatusAsync("9999", default)).State);

        // A wrong API password, even after PaidOrderAsync, and an unreachable host must both yield
        // Pending instead of an exception.
        var refused = new Harness(null, "apiPassword=wrong");
        await refused.PaidOrderAsync();
        Assert.Equal(GatewayPaymentState.Pending, (await refused.Plugin.GetStatusAsync("1001", default)).State);

        var unreachable = new Harness(new ScriptedSkrill(_ => throw new HttpRequestException("no route")));
        Assert.Equal(GatewayPaymentState.Pending, (await unreachable.Plugin.GetStatusAsync("1001", default)).State);
    }
}

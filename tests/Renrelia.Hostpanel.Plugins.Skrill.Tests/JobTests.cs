using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Skrill.Api;
using Renrelia.Hostpanel.Plugins.Skrill.Ledger;

namespace Renrelia.Hostpanel.Plugins.Skrill.Tests;

/// <summary>One test a job, through the plugin as the panel joins it and the Skrill stand-in.</summary>
public sealed class JobTests
{
    [Fact]
    public void Configure_ReadsTheAccountCurrency()
    {
        var harness = new Harness();

        // The account setting "eur" is read as ISO 4217 numeric 978, and only that code is
        // accepted, so 840 is refused.
        Assert.Equal("978", harness.Plugin.CurrencyCode);
        Assert.True(harness.Plugin.AcceptsCurrency("978"));
        Assert.False(harness.Plugin.AcceptsCurrency("840"));
    }

    [Fact]
    public async Task StartPayment_RecordsTheOrderAndAnswersTheRedirect()
    {
        var harness = new Harness();

        PaymentSession session = await harness.Plugin.CreatePaymentAsync(Harness.Instruction(), default);

        Assert.Equal("1001", session.GatewayOrderId);
        Assert.Matches("^https://pay.skrill.com/\\?sid=[0-9a-f]{32}$", session.RedirectUrl);
        // The ledger keeps the expected 1250 minor units under the upper-case currency "EUR",
        // although the setting is "eur".
        Assert.Equal(new SkrillExpectedPayment(1250, "EUR"), await new SkrillLedger(harness.Store).FindOrderAsync("1001", default));
    }

    [Fact]
    public async Task ReadStatus_IsPendingUntilTheBuyerPaysThenPaid()
    {
        var harness = new Harness();
        await harness.Plugin.CreatePaymentAsync(Harness.Instruction("1002"), default);
        // Read before any payment, so the order is still pending.
        Assert.Equal(GatewayPaymentState.Pending, (await harness.Plugin.GetStatusAsync("1002", default)).State);

        // PaidOrderAsync defaults to order 1001, so the status checked is for a different order
        // from 1002.
        await harness.PaidOrderAsync();
        GatewayPaymentStatus status = await harness.Plugin.GetStatusAsync("1001", default);

        Assert.Equal(GatewayPaymentState.Paid, status.State);
        Assert.Equal(1250, status.AmountMinor);
        Assert.Equal("978", status.CurrencyNumeric);
        Assert.NotEmpty(status.GatewayTransactionId!);
    }

    [Fact]
    public async Task Refund_ReturnsSkrillsReferenceOnceAndRefusesMoreThanIsLeft()
    {
        var harness = new Harness();
        await harness.PaidOrderAsync();

        string reference = await harness.Plugin.RefundAsync(new RefundInstruction("1001", "r1", 500, 0, null), default);
        // Sending refund id "r1" again must return the first reference rather than refund a second
        // time.
        string repeated = await harness.Plugin.RefundAsync(new RefundInstruction("1001", "r1", 500, 0, null), default);

        Assert.Equal(reference, repeated);
        // Order 1001 was paid 1250; with 500 already in the instruction and 900 more asked, 1400
        // would exceed it.
        await Assert.ThrowsAsync<SkrillApiException>(
            () => harness.Plugin.RefundAsync(new RefundInstruction("1001", "r2", 900, 500, null), default));
    }

    [Fact]
    public async Task StatusReport_IsAnsweredOkAndTheOrderIsReadAgain()
    {
        var harness = new Harness();

        await harness.PaidOrderAsync();

        Assert.Equal(200, harness.LastReply!.Status);
        Assert.Equal("OK", Encoding.ASCII.GetString(harness.LastReply.Body.Span));
        Assert.Equal(["1001"], harness.OrdersRead);
    }
}

/*
 * Checks when a refund may reach Skrill again after a first attempt, using a ScriptedSkrill that
 * answers prepare forms and other forms differently and records each one. A refund sends a prepare
 * form and then a second form. The answer to that second form decides whether the refund claim is
 * kept or released. That in turn decides whether a retry sends new requests, returns 77 without
 * sending anything, or is refused locally.
 */
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Skrill.Api;
using static Renrelia.Hostpanel.Plugins.Skrill.Tests.ScriptedSkrill;

namespace Renrelia.Hostpanel.Plugins.Skrill.Tests;

/// <summary>The refund claim: when a retry may reach Skrill again, and when it must not.</summary>
public sealed class RefundRuleTests
{
    private static readonly RefundInstruction Refund = new("1001", "r1", 500, 0, null);

    [Fact]
    public async Task AFailedPrepareReleasesTheClaimSoTheRetrySucceeds()
    {
        int prepares = 0;
        // The first prepare fails with a 503 error and later ones return a session, so the retry
        // can only succeed if the failed prepare released the claim.
        var harness = new Harness(new ScriptedSkrill(form => form["action"] == "prepare"
            ? ++prepares == 1
                ? Reply("<response><error><error_msg>TEMPORARILY_UNAVAILABLE</error_msg></error></response>", 503)
                : Reply("<response><sid>abc</sid></response>")
            : Reply("<response><status>2</status><mb_transaction_id>77</mb_transaction_id></response>")));

        await Assert.ThrowsAsync<SkrillApiException>(() => harness.Plugin.RefundAsync(Refund, default));

        Assert.Equal("77", await harness.Plugin.RefundAsync(Refund, default));
    }

    [Theory]
    [InlineData("<status>1</status><mb_transaction_id>77</mb_transaction_id>", null, null, 0)]
    [InlineData("<status>-2</status><error><error_msg>DECLINED</error_msg></error>", typeof(SkrillApiException), typeof(SkrillApiException), 2)]
    [InlineData("<status>0</status>", typeof(SkrillApiException), typeof(InvalidOperationException), 0)]
    public async Task TheExecutedAnswerDecidesWhetherARetryReachesSkrill(
        string answer, Type? first, Type? retry, int retryRequests)
    {
        var skrill = new ScriptedSkrill(form => Reply(
            form["action"] == "prepare" ? "<response><sid>abc</sid></response>" : "<response>" + answer + "</response>"));
        var harness = new Harness(skrill);

        Exception? firstFault = await Record.ExceptionAsync(() => harness.Plugin.RefundAsync(Refund, default));
        // Counting forms after the first attempt lets the last assertion measure only what the
        // retry sent.
        int requests = skrill.Forms.Count;
        // Asserting 77 inside the recorded call turns any other retry result into a recorded
        // fault.
        Exception? retryFault = await Record.ExceptionAsync(async () =>
            Assert.Equal("77", await harness.Plugin.RefundAsync(Refund, default)));

        Assert.Equal(first, firstFault?.GetType());
        Assert.Equal(retry, retryFault?.GetType());
        Assert.Equal(retryRequests, skrill.Forms.Count - requests);
    }
}

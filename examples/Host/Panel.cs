using System.Globalization;
using System.Text;
using System.Web;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Skrill;
using Skrill.StandIn;

namespace ExampleHost;

/// <summary>
/// The panel's part: calls the plugin for each command, routes Skrill's status reports to it,
/// and re-reads an order when the plugin asks.
/// </summary>
internal sealed class Panel : IPluginHostPaymentApi
{
    private readonly string _returnUrl;
    private readonly string _callbackBaseUrl;

    public Panel(string returnUrl, string callbackBaseUrl)
    {
        _returnUrl = returnUrl;
        _callbackBaseUrl = callbackBaseUrl;
    }

    /// <summary>The plugin, once its settings were accepted.</summary>
    public SkrillPaymentPlugin Plugin { get; set; } = null!;

    /// <summary>Runs one typed command and prints what comes back.</summary>
    public async Task RunAsync(string[] words, SkrillServerStandIn skrill, CancellationToken ct)
    {
        switch (words)
        {
            case ["pay", var order, var amount, .. var description]:
                PaymentSession session = await Plugin.CreatePaymentAsync(
                    new PaymentInstruction(
                        order,
                        long.Parse(amount, CultureInfo.InvariantCulture),
                        Currency: null,
                        _returnUrl,
                        _callbackBaseUrl,
                        Language: null,
                        PayerEmail: null,
                        description.Length == 0 ? null : string.Join(' ', description)),
                    ct).ConfigureAwait(false);
                Console.WriteLine("Gateway order: " + session.GatewayOrderId);
                Console.WriteLine("Redirect: " + session.RedirectUrl);
                Console.WriteLine("Session: " + HttpUtility.ParseQueryString(new Uri(session.RedirectUrl).Query)["sid"]);
                break;
            case ["buyer-pays", var sessionId]:
                await skrill.PayAsync(sessionId, ct).ConfigureAwait(false);
                break;
            case ["status", var order]:
                GatewayPaymentStatus status = await Plugin.GetStatusAsync(order, ct).ConfigureAwait(false);
                Console.WriteLine(
                    $"State: {status.State}, Skrill transaction: {status.GatewayTransactionId}, " +
                    $"raw status: {status.RawStatus}, amount: {status.AmountMinor}, currency: {status.CurrencyNumeric}");
                break;
            case ["refund", var order, var refundId, var amount]:
                string reference = await Plugin.RefundAsync(
                    new RefundInstruction(order, refundId, long.Parse(amount, CultureInfo.InvariantCulture), 0, null),
                    ct).ConfigureAwait(false);
                Console.WriteLine("Refund reference: " + reference);
                break;
            case ["post", var route, var body]:
                await PostAsync(route, Encoding.UTF8.GetBytes(body), ct).ConfigureAwait(false);
                break;
            case ["accepts", var currency]:
                Console.WriteLine("Accepts " + currency + ": " + Plugin.AcceptsCurrency(currency));
                break;
            default:
                Console.WriteLine(
                    "Commands: pay ORDER AMOUNT_MINOR [DESCRIPTION…] | buyer-pays SESSION_ID | status ORDER | " +
                    "refund ORDER REFUND_ID AMOUNT_MINOR | post ROUTE FORM_BODY | accepts CURRENCY_NUMERIC");
                break;
        }
    }

    /// <summary>The panel's web server stood in: a status report Skrill posts to status_url.</summary>
    public Task PostStatusReportAsync(Uri statusUrl, byte[] body, CancellationToken ct)
    {
        string address = statusUrl.AbsoluteUri;
        string route = address.StartsWith(_callbackBaseUrl, StringComparison.Ordinal)
            ? address[_callbackBaseUrl.Length..]
            : address;
        return PostAsync(route, body, ct);
    }

    /// <inheritdoc />
    public async Task RequestOrderReadAsync(string orderNumber, CancellationToken ct)
    {
        GatewayPaymentStatus status = await Plugin.GetStatusAsync(orderNumber, ct).ConfigureAwait(false);
        Console.WriteLine("Panel read order " + orderNumber + ": " + status.State);
    }

    private async Task PostAsync(string route, byte[] body, CancellationToken ct)
    {
        PluginReply reply = await Plugin.HandleAsync(
            new PluginCall(PluginArea.Gateway, PluginRouteMethod.Post, route, body, this),
            ct).ConfigureAwait(false);
        Console.WriteLine("Reply: " + reply.Status + " " + (reply.Code ?? Encoding.UTF8.GetString(reply.Body.Span)));
    }
}

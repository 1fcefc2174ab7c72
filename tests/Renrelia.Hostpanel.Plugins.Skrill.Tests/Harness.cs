using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Skrill.Api;
using Skrill.StandIn;

namespace Renrelia.Hostpanel.Plugins.Skrill.Tests;

/// <summary>
/// Joins the plugin as the panel does: its public constructor, the in-memory store, and the
/// Skrill stand-in (or a scripted handler); also plays the panel's payment API.
/// </summary>
internal sealed class Harness : IPluginHostPaymentApi
{
    public const string Email = "merchant@example.test";
    public const string MerchantId = "12345678";
    public const string SecretWord = "secret-word";
    public const string CallbackBase = "https://panel.example.test/skrill";

    public Harness(HttpMessageHandler? handler = null, params string[] settings)
    {
        Skrill = new SkrillServerStandIn(
            Email,
            MerchantId,
            SecretWord,
            "api-password",
            settings.Contains("signature=sha256"),
            async (address, body, ct) => LastReply = await Plugin.HandleAsync(
                Call(address.AbsoluteUri[CallbackBase.Length..], body), ct));
        Plugin = new SkrillPaymentPlugin(
            Config(settings), new Clients(handler ?? Skrill), Store, NullLogger<SkrillPaymentPlugin>.Instance);
    }

    public InMemoryPluginStore Store { get; } = new(TimeProvider.System);

    public SkrillServerStandIn Skrill { get; }

    public SkrillPaymentPlugin Plugin { get; }

    public List<string> OrdersRead { get; } = [];

    public Exception? ReadFailure { get; set; }

    public PluginReply? LastReply { get; private set; }

    /// <summary>The account's settings, each "key=value" replacing one.</summary>
    public static IConfiguration Config(params string[] settings)
    {
        // These defaults are the account every test uses unless a setting replaces one.
        var values = new Dictionary<string, string?>
        {
            ["merchantEmail"] = Email,
            ["secretWord"] = SecretWord,
            ["apiPassword"] = "api-password",
            ["currency"] = "eur",
            ["merchantId"] = MerchantId,
        };
        foreach (string setting in settings)
        {
            // Splits at the first '=', so "signature=sha256" sets key "signature" and "a=b=c" sets
            // key "a" to "b=c"; a setting with no '=' makes IndexOf return -1 and the range throw.
            values[setting[..setting.IndexOf('=')]] = setting[(setting.IndexOf('=') + 1)..];
        }

        // Every key gets the "integration:skrill:" prefix, so "currency" is read as
        // integration:skrill:currency, with ':' as the configuration section separator.
        return new ConfigurationBuilder()
            .AddInMemoryCollection(values.ToDictionary(pair => "integration:skrill:" + pair.Key, pair => pair.Value))
            .Build();
    }

    public static PaymentInstruction Instruction(string order = "1001", long amountMinor = 1250)
        => new(order, amountMinor, "978", "https://panel.example.test/return", CallbackBase, null, null, null);

    public PluginCall Call(string route, byte[] body, PluginArea area = PluginArea.Gateway, PluginRouteMethod method = PluginRouteMethod.Post)
        => new(area, method, route, body, this);

    /// <summary>Starts a payment for the order and has the buyer pay it at the stand-in.</summary>
    public async Task PaidOrderAsync(string order = "1001", long amountMinor = 1250)
    {
        PaymentSession session = await Plugin.CreatePaymentAsync(Instruction(order, amountMinor), default);
        await Skrill.PayAsync(session.RedirectUrl[(session.RedirectUrl.IndexOf("sid=", StringComparison.Ordinal) + 4)..], default);
    }

    public Task RequestOrderReadAsync(string orderNumber, CancellationToken ct)
    {
        OrdersRead.Add(orderNumber);
        // The failure is returned as a faulted task, not thrown, so it surfaces where the plugin
        // awaits the read.
        return ReadFailure is null ? Task.CompletedTask : Task.FromException(ReadFailure);
    }

    private sealed class Clients(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler is false so that disposing one client leaves the shared handler usable
        /// for every later client.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }
}

/// <summary>Answers what the Skrill stand-in never answers, and keeps each form posted.</summary>
internal sealed class ScriptedSkrill(Func<IReadOnlyDictionary<string, string>, HttpResponseMessage> answer)
    : HttpMessageHandler
{
    /// <summary>
    /// One entry for each request, in the order they were sent.
    /// </summary>
    public List<IReadOnlyDictionary<string, string>> Forms { get; } = [];

    public static HttpResponseMessage Reply(string body, int status = 200)
        => new((System.Net.HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The form is recorded whatever TryParse returns.
        SkrillForm.TryParse(await request.Content!.ReadAsStringAsync(ct), out var form);
        Forms.Add(form);
        return answer(form);
    }
}

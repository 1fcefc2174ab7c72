// Stands in for the hosting panel's plugin SDK: only the members the Skrill plugin calls.
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Payment;

namespace Hostpanel.Sdk.Plugins;

/// <summary>A payment gateway the panel charges, reads and refunds through.</summary>
public interface IPaymentPlugin
{
    /// <summary>The numeric ISO 4217 code of the currency the account charges.</summary>
    string CurrencyCode { get; }

    /// <summary>Whether a charge in the given numeric currency can be made.</summary>
    bool AcceptsCurrency(string currencyNumeric);

    /// <summary>Starts a payment and answers where the buyer is sent.</summary>
    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    /// <summary>Reads a payment's state at the gateway.</summary>
    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    /// <summary>Refunds part or all of a payment and answers the gateway's reference.</summary>
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>A plugin that answers calls the panel routes to it.</summary>
public interface IPluginEndpoints
{
    /// <summary>Answers one routed call.</summary>
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

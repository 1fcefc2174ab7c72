// Stands in for the hosting panel's plugin SDK: only the members the Skrill plugin calls.
namespace Hostpanel.Sdk.Plugins.Host;

/// <summary>The panel's payment API, handed to a plugin with a routed call.</summary>
public interface IPluginHostPaymentApi
{
    /// <summary>Asks the panel to read the order's payment again through the plugin.</summary>
    Task RequestOrderReadAsync(string orderNumber, CancellationToken ct);
}

// Stands in for the hosting panel's plugin SDK: only the members the Skrill plugin calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The part of the panel a call was routed from.</summary>
public enum PluginArea
{
    Gateway = 1,
}

/// <summary>The HTTP method of a routed call.</summary>
public enum PluginRouteMethod
{
    Get = 1,
    Post = 2,
}

/// <summary>Where a payment stands at the gateway.</summary>
public enum GatewayPaymentState
{
    Pending = 1,
    Paid = 2,
    Failed = 3,
}

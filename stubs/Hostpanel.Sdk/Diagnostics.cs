// Stands in for the hosting panel's plugin SDK: only the members the Skrill plugin calls.
namespace Hostpanel.Sdk.Plugins.Diagnostics;

/// <summary>Marks a settings member as secret, so the panel never shows or logs it.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class SecretMemberAttribute : Attribute
{
}

// Stands in for the hosting panel's plugin SDK: only the members the Skrill plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>One request the panel routes to a plugin.</summary>
/// <param name="Area">The part of the panel the request came in on.</param>
/// <param name="Method">The request's method.</param>
/// <param name="Route">The path below the plugin's callback base address, such as "/status".</param>
/// <param name="Body">The raw request body.</param>
/// <param name="Host">The panel's API object; it may implement the host interfaces.</param>
public sealed record PluginCall(
    PluginArea Area,
    PluginRouteMethod Method,
    string Route,
    ReadOnlyMemory<byte> Body,
    object? Host);

/// <summary>The answer a plugin gives to a routed call.</summary>
public sealed class PluginReply
{
    private PluginReply(int status, string? code, ReadOnlyMemory<byte> body, string? contentType)
    {
        Status = status;
        Code = code;
        Body = body;
        ContentType = contentType;
    }

    /// <summary>The HTTP status.</summary>
    public int Status { get; }

    /// <summary>The plugin's code for a refusal, or null.</summary>
    public string? Code { get; }

    /// <summary>The body sent back.</summary>
    public ReadOnlyMemory<byte> Body { get; }

    /// <summary>The body's content type, or null when there is none.</summary>
    public string? ContentType { get; }

    /// <summary>A refusal with the plugin's code and no body.</summary>
    public static PluginReply Problem(int status, string code)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);
        return new PluginReply(status, code, ReadOnlyMemory<byte>.Empty, null);
    }

    /// <summary>A reply with the given body, sent as it is.</summary>
    public static PluginReply Raw(int status, ReadOnlyMemory<byte> body, string contentType)
    {
        ArgumentException.ThrowIfNullOrEmpty(contentType);
        return new PluginReply(status, null, body, contentType);
    }
}

// Stands in for the hosting panel's plugin SDK: only the members the Skrill plugin calls.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Why an outgoing request failed.</summary>
public enum PluginHttpFault
{
    Timeout = 1,
    Unreachable = 2,
    WrongHost = 3,
    TooLarge = 4,
}

/// <summary>An outgoing request that failed before a usable answer was read.</summary>
public sealed class PluginHttpException : Exception
{
    public PluginHttpException(PluginHttpFault fault, string message, Exception? inner = null)
        : base(message, inner)
    {
        Fault = fault;
    }

    /// <summary>Why the request failed.</summary>
    public PluginHttpFault Fault { get; }
}

/// <summary>Sends a plugin's requests with a deadline and reads answers with a bound.</summary>
public sealed class PluginHttp
{
    private readonly TimeProvider _timeProvider;

    public PluginHttp(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Sends the request. A timeout or an unreachable host is raised as
    /// <see cref="PluginHttpException"/>; the caller's own cancellation stays a cancellation.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpClient client,
        HttpRequestMessage request,
        TimeSpan deadline,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);

        using var timeout = new CancellationTokenSource(deadline, _timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, "The request timed out.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, "The host could not be reached.", ex);
        }
    }

    /// <summary>Raises when the answer came from another host than the one addressed.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri address)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(address);

        Uri? final = response.RequestMessage?.RequestUri;
        if (final is not null && !string.Equals(final.Host, address.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.WrongHost, "The answer came from another host.");
        }
    }

    /// <summary>Reads the body's bytes; a body longer than <paramref name="maxBytes"/> raises.</summary>
    public async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        int maxBytes,
        TimeSpan deadline,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw TooLarge();
        }

        using var timeout = new CancellationTokenSource(deadline, _timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            await using Stream stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, linked.Token).ConfigureAwait(false)) > 0)
            {
                if (buffer.Length + read > maxBytes)
                {
                    throw TooLarge();
                }

                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, "Reading the answer timed out.", ex);
        }
        catch (IOException ex)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, "The answer could not be read.", ex);
        }
    }

    private static PluginHttpException TooLarge()
        => new(PluginHttpFault.TooLarge, "The answer is larger than allowed.");
}

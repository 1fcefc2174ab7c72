// Stands in for the hosting panel's plugin SDK: only the members the Skrill plugin calls, and
// an in-memory store standing in for the panel's own.
using System.Collections.Concurrent;

namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The panel's key-value store, private to one plugin.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}

/// <summary>A store that also writes atomically and lets values expire.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    /// <summary>Writes the value only when the key holds none; true when this call wrote it.</summary>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);

    Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);
}

/// <summary>The bounds the panel's store keeps.</summary>
public static class PluginStoreLimits
{
    /// <summary>The longest time a value may be kept.</summary>
    public static TimeSpan MaxTimeToLive { get; } = TimeSpan.FromDays(400);
}

/// <summary>The panel's store stood in, in memory.</summary>
public sealed class InMemoryPluginStore : IPluginStoreAdvanced
{
    private readonly ConcurrentDictionary<string, (string Value, DateTimeOffset Expires)> _entries =
        new(StringComparer.Ordinal);

    private readonly TimeProvider _timeProvider;

    public InMemoryPluginStore(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
    }

    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        bool live = _entries.TryGetValue(key, out var entry) && entry.Expires > _timeProvider.GetUtcNow();
        return Task.FromResult(live ? entry.Value : null);
    }

    public Task SetAsync(string key, string value, CancellationToken ct)
        => SetAsync(key, value, PluginStoreLimits.MaxTimeToLive, ct);

    public Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct)
    {
        _entries[key] = (value, Expiry(timeToLive));
        return Task.CompletedTask;
    }

    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct)
    {
        var entry = (value, Expiry(timeToLive));
        DateTimeOffset now = _timeProvider.GetUtcNow();
        while (true)
        {
            if (_entries.TryAdd(key, entry))
            {
                return Task.FromResult(true);
            }

            if (!_entries.TryGetValue(key, out var existing))
            {
                continue;
            }

            if (existing.Expires > now)
            {
                return Task.FromResult(false);
            }

            if (_entries.TryUpdate(key, entry, existing))
            {
                return Task.FromResult(true);
            }
        }
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        _entries.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    private DateTimeOffset Expiry(TimeSpan timeToLive)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(timeToLive, PluginStoreLimits.MaxTimeToLive);
        return _timeProvider.GetUtcNow() + timeToLive;
    }
}

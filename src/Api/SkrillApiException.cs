namespace Renrelia.Hostpanel.Plugins.Skrill.Api;

/// <summary>
/// Raised for a Skrill API failure.
/// </summary>
internal sealed class SkrillApiException : Exception
{
    /// <summary>
    /// Carries only a message. No inner exception or status code is kept.
    /// </summary>
    public SkrillApiException(string message)
        : base(message)
    {
    }
}

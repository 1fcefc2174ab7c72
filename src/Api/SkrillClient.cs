using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Skrill.Configuration;

namespace Renrelia.Hostpanel.Plugins.Skrill.Api;

/// <summary>The operations the gateway performs against Skrill.</summary>
internal sealed class SkrillClient
{
    // Answers this plugin reads are short XML and one-line prepare answers.
    private const int MaxAnswerBytes = 64 * 1024;

    // A prepared session id is at most 32 letters and digits.
    private const int MaxSessionIdLength = 32;

    // The status query reports an unknown transaction with code 403; that is an answer
    // about the order, not a failed request.
    private const int TransactionNotFoundStatus = 403;

    /// <summary>
    /// The same deadline is passed to the send and, separately, to the bounded read of the body.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(15);

    private readonly HttpClient _client;
    private readonly PluginHttp _http;
    private readonly SkrillEndpoints _endpoints;
    private readonly SkrillSettings _settings;

    public SkrillClient(
        HttpClient client,
        PluginHttp http,
        SkrillEndpoints endpoints,
        SkrillSettings settings)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentNullException.ThrowIfNull(settings);

        _client = client;
        _http = http;
        _endpoints = endpoints;
        _settings = settings;
    }

    /// <summary>The address the browser is sent to for a prepared session.</summary>
    public string RedirectAddress(string sessionId)
    {
        return new Uri(_endpoints.Payment, "?sid=" + Uri.EscapeDataString(sessionId)).AbsoluteUri;
    }

    /// <summary>
    /// Asks Skrill to prepare a browser payment for <paramref name="fields"/> and returns
    /// the session id it assigned.
    /// </summary>
    /// <exception cref="SkrillApiException">
    /// Skrill did not answer a session id, or the request could not be made.
    /// </exception>
    public async Task<string> PrepareSessionAsync(
        IReadOnlyList<KeyValuePair<string, string>> fields,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(fields);

        // This is a copy, so the caller's list is not changed by the added flag.
        var form = new List<KeyValuePair<string, string>>(fields) { new("prepare_only", "1") };
        var (status, body) = await PostAsync(_endpoints.Payment, form, ct).ConfigureAwait(false);
        // The session id is the whole trimmed body. An HTML page answered with status 200 fails
        // the session id check and throws.
        var sessionId = body.Trim();

        if (status != 200 || !IsSessionId(sessionId))
        {
            throw new SkrillApiException(
                "Skrill did not create a payment session (HTTP " +
                status.ToString(CultureInfo.InvariantCulture) + ").");
        }

        return sessionId;
    }

    /// <summary>
    /// Reads a transaction's state, or returns <c>null</c> when Skrill does not know it.
    /// An unknown transaction is not a failure: it is the answer to "has this order paid".
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> QueryStatusAsync(
        string transactionId,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);

        var form = new List<KeyValuePair<string, string>>(4)
        {
            new("action", "status_trn"),
            new("email", _settings.MerchantEmail),
            new("password", PasswordHash()),
            new("trn_id", transactionId),
        };

        var (httpStatus, body) = await PostAsync(_endpoints.Query, form, ct).ConfigureAwait(false);

        // The status is also the first line of the body. A code is digits, and a form that
        // happened to start with digits has an equals sign there, so the two cannot read the
        // same way.
        var apiStatus = LeadingCode(body) ?? httpStatus;
        // This runs before the HTTP status check. An HTTP 403 whose body carries no code still
        // reads as an unknown transaction.
        if (apiStatus == TransactionNotFoundStatus)
        {
            return null;
        }

        if (httpStatus != 200 || apiStatus != 200)
        {
            throw new SkrillApiException(
                "The Skrill status query was refused (code " +
                apiStatus.ToString(CultureInfo.InvariantCulture) + ").");
        }

        // The code line is removed first. A body that is only the code line leaves an empty form,
        // which counts as a failure.
        if (!SkrillForm.TryParse(FormPart(body), out var fields) || fields.Count == 0)
        {
            throw new SkrillApiException("The Skrill status query answered a body that is not a form.");
        }

        return fields;
    }

    /// <summary>Prepares a refund of a confirmed payment and returns the session to execute.</summary>
    public async Task<string> PrepareRefundAsync(
        string transactionId,
        string amountText,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(amountText);

        var form = new List<KeyValuePair<string, string>>(5)
        {
            new("action", "prepare"),
            new("email", _settings.MerchantEmail),
            new("password", PasswordHash()),
            new("transaction_id", transactionId),
            new("amount", amountText),
        };

        var (status, body) = await PostAsync(_endpoints.Refund, form, ct).ConfigureAwait(false);
        // The XML is read before the status is checked, so a refusal sent with a non-200 status
        // still reports Skrill's code.
        var (fields, apiError) = SkrillXml.Read(body);
        if (apiError is not null)
        {
            throw new SkrillApiException("Skrill refused to prepare the refund (" + SafeCode(apiError) + ").");
        }

        if (status != 200 || !fields.TryGetValue("sid", out var sessionId) || !IsSessionId(sessionId))
        {
            throw new SkrillApiException("Skrill did not answer a refund session.");
        }

        return sessionId;
    }

    /// <summary>Executes a prepared refund session.</summary>
    public async Task<SkrillRefundAnswer> ExecuteRefundAsync(string sessionId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var form = new List<KeyValuePair<string, string>>(2)
        {
            new("action", "refund"),
            new("sid", sessionId),
        };

        var (status, body) = await PostAsync(_endpoints.Refund, form, ct).ConfigureAwait(false);
        var (fields, apiError) = SkrillXml.Read(body);

        // A non-200 answer that carries an error is returned rather than thrown, so the caller can
        // record the refusal.
        if (status != 200 && apiError is null)
        {
            throw new SkrillApiException(
                "The Skrill refund answered HTTP " + status.ToString(CultureInfo.InvariantCulture) + ".");
        }

        // An absent element leaves the value null, and the answer carries that null.
        fields.TryGetValue("status", out var answerStatus);
        fields.TryGetValue("mb_transaction_id", out var mbTransactionId);

        return new SkrillRefundAnswer(
            answerStatus,
            mbTransactionId,
            apiError is null ? null : SafeCode(apiError));
    }

    /// <summary>
    /// Keeps a provider error code to something that cannot carry a customer's card data
    /// into an activity entry or a refund answer.
    /// </summary>
    internal static string SafeCode(string code)
    {
        // Only 1 to 40 ASCII uppercase letters and underscores pass. A code with a digit, a space,
        // lowercase or more length is replaced whole.
        const int MaxCodeLength = 40;
        if (code.Length is > 0 and <= MaxCodeLength &&
            code.All(static character => char.IsAsciiLetterUpper(character) || character == '_'))
        {
            return code;
        }

        return "UNRECOGNISED_ERROR";
    }

    // ------------------------------------------------------------------ transport

    private async Task<(int Status, string Body)> PostAsync(
        Uri address,
        IEnumerable<KeyValuePair<string, string>> form,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, address)
        {
            Content = new FormUrlEncodedContent(form),
        };

        using var response = await _http
            .SendAsync(_client, request, Deadline, ct)
            .ConfigureAwait(false);

        PluginHttp.EnsureFinalHost(response, address);

        // The body is capped at 64 KiB before any of it is decoded.
        var bytes = await _http.ReadBoundedAsync(response, MaxAnswerBytes, Deadline, ct)
            .ConfigureAwait(false);

        return ((int)response.StatusCode, Encoding.UTF8.GetString(bytes));
    }

    // ------------------------------------------------------------------ helpers

    private string PasswordHash()
    {
        // The form carries the 32-character lowercase hex of the MD5 digest of the API password,
        // not the password itself.
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(_settings.ApiPassword))).ToLowerInvariant();
    }

    private static bool IsSessionId(string value)
    {
        // Empty values, values over 32 characters and values with any character outside ASCII
        // letters and digits are refused.
        return value.Length is > 0 and <= MaxSessionIdLength &&
               value.All(static character => char.IsAsciiLetterOrDigit(character));
    }

    private static int? LeadingCode(string body)
    {
        var line = FirstLine(body);
        // Only the first three characters are parsed. "200" and "4031" give 200 and 403, while
        // "12" and "mb_amount=10" give null. The digit check lets NumberStyles.None parse without
        // throwing.
        return line.Length < 3 || line.AsSpan(0, 3).ContainsAnyExceptInRange('0', '9') || line.Contains('=')
            ? null
            : int.Parse(line.AsSpan(0, 3), NumberStyles.None, CultureInfo.InvariantCulture);
    }

    private static string FormPart(string body)
    {
        // With no leading code, the whole body is the form. With a code, only what follows the
        // first newline is the form.
        var text = body.TrimStart();
        if (LeadingCode(text) is null)
        {
            return text.Trim();
        }

        var newline = text.IndexOf('\n');
        return newline < 0 ? string.Empty : text[(newline + 1)..].Trim();
    }

    private static string FirstLine(string body)
    {
        var text = body.TrimStart();
        var newline = text.IndexOf('\n');
        // Trim also drops the '\r' of a CRLF line end.
        return (newline < 0 ? text : text[..newline]).Trim();
    }
}

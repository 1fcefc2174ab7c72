// A plain stand-in for Skrill's payment servers: it answers, in memory, what the plugin posts to
// the payment, query and refund addresses, and plays the buyer who pays a prepared session.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Skrill.StandIn;

/// <summary>One Skrill merchant account, answering without leaving the process.</summary>
public sealed class SkrillServerStandIn : HttpMessageHandler
{
    private const string PaymentAddress = "https://pay.skrill.com/";
    private const string QueryAddress = "https://www.skrill.com/app/query.pl";
    private const string RefundAddress = "https://www.skrill.com/app/refund.pl";

    private readonly string _merchantEmail;
    private readonly string _merchantId;
    private readonly string _secretWord;
    private readonly string _apiPasswordHash;
    private readonly bool _signWithSha256;
    private readonly Func<Uri, byte[], CancellationToken, Task> _postStatusReport;

    private readonly object _gate = new();
    private readonly Dictionary<string, Transaction> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Transaction> _transactions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Transaction Transaction, decimal Amount)> _refunds = new(StringComparer.Ordinal);
    private long _lastMbTransactionId = 100000;

    /// <param name="postStatusReport">Posts a status report to its status_url: the panel's web server stood in.</param>
    public SkrillServerStandIn(
        string merchantEmail,
        string merchantId,
        string secretWord,
        string apiPassword,
        bool signWithSha256,
        Func<Uri, byte[], CancellationToken, Task> postStatusReport)
    {
        ArgumentNullException.ThrowIfNull(merchantEmail);
        ArgumentNullException.ThrowIfNull(merchantId);
        ArgumentNullException.ThrowIfNull(secretWord);
        ArgumentNullException.ThrowIfNull(apiPassword);
        ArgumentNullException.ThrowIfNull(postStatusReport);

        _merchantEmail = merchantEmail;
        _merchantId = merchantId;
        _secretWord = secretWord;
        _apiPasswordHash = Hex(MD5.HashData(Encoding.UTF8.GetBytes(apiPassword))).ToLowerInvariant();
        _signWithSha256 = signWithSha256;
        _postStatusReport = postStatusReport;
    }

    /// <summary>The buyer pays a prepared session; its status report then goes to status_url.</summary>
    public async Task PayAsync(string sessionId, CancellationToken ct)
    {
        Transaction transaction;
        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionId, out transaction!))
            {
                throw new ArgumentException("No session " + sessionId + " was prepared.", nameof(sessionId));
            }

            if (transaction.MbTransactionId is not null)
            {
                throw new InvalidOperationException("The session is already paid.");
            }

            transaction.MbTransactionId = NewMbTransactionId();
        }

        string? statusUrl = transaction.Form["status_url"];
        if (statusUrl is null)
        {
            return;
        }

        string status = "2";
        string signed = _merchantId + transaction.Id + Hex(MD5.HashData(Encoding.ASCII.GetBytes(_secretWord)))
            + transaction.Amount + transaction.Currency + status;
        byte[] material = Encoding.UTF8.GetBytes(signed);
        string signature = Hex(_signWithSha256 ? SHA256.HashData(material) : MD5.HashData(material));

        byte[] report = Encoding.UTF8.GetBytes(FormLine(new Dictionary<string, string>
        {
            ["pay_to_email"] = _merchantEmail,
            ["merchant_id"] = _merchantId,
            ["transaction_id"] = transaction.Id,
            ["mb_transaction_id"] = transaction.MbTransactionId,
            ["mb_amount"] = transaction.Amount,
            ["mb_currency"] = transaction.Currency,
            ["amount"] = transaction.Amount,
            ["currency"] = transaction.Currency,
            ["status"] = status,
            [_signWithSha256 ? "sha2sig" : "md5sig"] = signature,
        }));

        await _postStatusReport(new Uri(statusUrl), report, ct).ConfigureAwait(false);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        NameValueCollection form = HttpUtility.ParseQueryString(body);
        HttpResponseMessage response;
        lock (_gate)
        {
            response = (request.Method == HttpMethod.Post ? request.RequestUri?.AbsoluteUri : null) switch
            {
                PaymentAddress when form["prepare_only"] == "1" => PrepareSession(form),
                QueryAddress when form["action"] == "status_trn" => Query(form),
                RefundAddress when form["action"] == "prepare" => PrepareRefund(form),
                RefundAddress when form["action"] == "refund" => ExecuteRefund(form),
                _ => Text(HttpStatusCode.NotFound, "Not found"),
            };
        }

        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage PrepareSession(NameValueCollection form)
    {
        string? id = form["transaction_id"];
        string? amount = form["amount"];
        string? currency = form["currency"];
        if (!string.Equals(form["pay_to_email"], _merchantEmail, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(currency)
            || !decimal.TryParse(amount, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _))
        {
            return Text(HttpStatusCode.BadRequest, "The payment request is not valid.");
        }

        if (_transactions.TryGetValue(id, out Transaction? earlier) && earlier.MbTransactionId is not null)
        {
            return Text(HttpStatusCode.BadRequest, "The transaction is already paid.");
        }

        string sessionId = Guid.NewGuid().ToString("N");
        var transaction = new Transaction(id, amount!, currency, form);
        _sessions[sessionId] = transaction;
        _transactions[id] = transaction;
        return Text(HttpStatusCode.OK, sessionId);
    }

    private HttpResponseMessage Query(NameValueCollection form)
    {
        if (!LoggedIn(form))
        {
            return Text(HttpStatusCode.Unauthorized, "401\t\tCannot log in");
        }

        if (form["trn_id"] is not { } id || !_transactions.TryGetValue(id, out Transaction? transaction))
        {
            return Text(HttpStatusCode.Forbidden, "403\t\tCannot load transaction");
        }

        string line = FormLine(new Dictionary<string, string>
        {
            ["pay_to_email"] = _merchantEmail,
            ["transaction_id"] = transaction.Id,
            ["mb_transaction_id"] = transaction.MbTransactionId ?? string.Empty,
            ["status"] = transaction.MbTransactionId is null ? "0" : "2",
            ["amount"] = transaction.Amount,
            ["currency"] = transaction.Currency,
            ["mb_amount"] = transaction.Amount,
            ["mb_currency"] = transaction.Currency,
        });
        return Text(HttpStatusCode.OK, "200\t\tOK\n" + line);
    }

    private HttpResponseMessage PrepareRefund(NameValueCollection form)
    {
        if (!LoggedIn(form))
        {
            return Error(HttpStatusCode.Unauthorized, "CANNOT_LOGIN");
        }

        if (form["transaction_id"] is not { } id || !_transactions.TryGetValue(id, out Transaction? transaction))
        {
            return Error(HttpStatusCode.BadRequest, "TRANSACTION_NOT_FOUND");
        }

        if (transaction.MbTransactionId is null)
        {
            return Error(HttpStatusCode.BadRequest, "TRANSACTION_NOT_PAID");
        }

        decimal amount = transaction.Unrefunded;
        if (form["amount"] is { } text
            && !decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount))
        {
            return Error(HttpStatusCode.BadRequest, "INVALID_AMOUNT");
        }

        if (amount <= 0 || amount > transaction.Unrefunded)
        {
            return Error(HttpStatusCode.BadRequest, "AMOUNT_EXCEEDS_BALANCE");
        }

        string sessionId = Guid.NewGuid().ToString("N");
        _refunds[sessionId] = (transaction, amount);
        return Xml(HttpStatusCode.OK, "<sid>" + sessionId + "</sid>");
    }

    private HttpResponseMessage ExecuteRefund(NameValueCollection form)
    {
        if (form["sid"] is not { } sessionId || !_refunds.Remove(sessionId, out var refund))
        {
            return Error(HttpStatusCode.BadRequest, "SESSION_NOT_FOUND");
        }

        if (refund.Amount > refund.Transaction.Unrefunded)
        {
            return Error(HttpStatusCode.BadRequest, "AMOUNT_EXCEEDS_BALANCE");
        }

        refund.Transaction.Refunded += refund.Amount;
        return Xml(
            HttpStatusCode.OK,
            "<status>2</status><mb_transaction_id>" + NewMbTransactionId() + "</mb_transaction_id>");
    }

    private bool LoggedIn(NameValueCollection form)
        => string.Equals(form["email"], _merchantEmail, StringComparison.OrdinalIgnoreCase)
           && string.Equals(form["password"], _apiPasswordHash, StringComparison.Ordinal);

    private string NewMbTransactionId()
        => (++_lastMbTransactionId).ToString(CultureInfo.InvariantCulture);

    private static string Hex(byte[] digest) => Convert.ToHexString(digest);

    private static string FormLine(Dictionary<string, string> fields)
        => string.Join('&', fields.Select(field => field.Key + "=" + Uri.EscapeDataString(field.Value)));

    private static HttpResponseMessage Error(HttpStatusCode status, string code)
        => Xml(status, "<error><error_msg>" + code + "</error_msg></error>");

    private static HttpResponseMessage Xml(HttpStatusCode status, string inner)
        => new(status) { Content = new StringContent("<response>" + inner + "</response>", Encoding.UTF8, "text/xml") };

    private static HttpResponseMessage Text(HttpStatusCode status, string text)
        => new(status) { Content = new StringContent(text, Encoding.UTF8, "text/plain") };

    /// <summary>A payment as Skrill holds it: unpaid until the buyer pays, then refundable.</summary>
    private sealed class Transaction(string id, string amount, string currency, NameValueCollection form)
    {
        public string Id { get; } = id;

        public string Amount { get; } = amount;

        public string Currency { get; } = currency;

        public NameValueCollection Form { get; } = form;

        public string? MbTransactionId { get; set; }

        public decimal Refunded { get; set; }

        public decimal Unrefunded
            => MbTransactionId is null ? 0 : decimal.Parse(Amount, CultureInfo.InvariantCulture) - Refunded;
    }
}

/*
 * Sends JSON requests to the server and turns every failure into ApiException. RequestAsync builds
 * the URL from a path and an escaped query, attaches the current token, and reads the whole reply
 * as text. It then parses the text and either returns an object or throws with the server's
 * message or a fallback. Network failures and timeouts become status 0; cancellation by the caller
 * is rethrown unchanged.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Sync;

public enum AccountConflictChoice { Replace, Merge, Cancel }
public enum SummaryTone { Normal, Working, Problem }
public enum SyncStatusKind { Off, Syncing, Synced, Failed, Blocked }
public enum UpdateState { Idle, Checking, UpToDate, Available, Failed }

/// <summary>
/// The production server. The real host is not part of this code; RALNELIA_SERVER overrides it.
/// </summary>
public static class ServerConfig
{
    public static readonly Uri Production = new("https://server.example/");
}

/// <summary>
/// A failed request: Status is the HTTP code, or 0 when the server could not be reached or
/// answered with something unreadable.
/// </summary>
public sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>JSON over HTTP to the records API; the token, when set, goes with every request.</summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;

    public ApiClient(Uri server, string? token, HttpMessageHandler? handler)
    {
        // A supplied handler is not disposed with the client, so callers can share it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = server;
        // A timeout surfaces as TaskCanceledException without the caller's cancel token being set,
        // so it becomes status 0.
        _http.Timeout = TimeSpan.FromSeconds(30);
        Token = token;
    }

    /// <summary>
    /// Read and written with Volatile, so a token set on one thread is seen by requests started on
    /// another.
    /// </summary>
    public string? Token { get => Volatile.Read(ref _token); set => Volatile.Write(ref _token, value); }
    private string? _token;

    public async Task<JsonObject> RequestAsync(string method, string path,
        Dictionary<string, string>? query = null, JsonObject? body = null, CancellationToken cancel = default)
    {
        // The query is escaped per key and value, so {"q": "a b"} appends "?q=a%20b".
        if (query is { Count: > 0 })
            path += "?" + string.Join("&", query.Select(kv =>
                Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        // The token is sent as the raw header value, with no scheme prefix.
        if (Token is { } token) request.Headers.TryAddWithoutValidation("Authorization", token);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

        string text;
        System.Net.HttpStatusCode status;
        try
        {
            using var response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ApiException(0, "连不上服务器，请检查网络");
        }

        JsonNode? parsed = null;
        // Unparsable text on an error status is ignored and falls through to the generic message.
        // On a success status it becomes status 0.
        try { if (!string.IsNullOrWhiteSpace(text)) parsed = JsonUtil.Parse(text); }
        catch (System.Text.Json.JsonException) when ((int)status is < 200 or > 299) { }
        catch (System.Text.Json.JsonException) { throw new ApiException(0, "服务器的回应读不懂"); }

        if ((int)status is < 200 or > 299)
            throw new ApiException((int)status,
                (parsed as JsonObject)?.GetString("message") is { Length: > 0 } message ? message : $"服务器出错（{(int)status}）");
        // An empty body or a non-object JSON reply returns an empty object, not null.
        return parsed as JsonObject ?? new JsonObject();
    }
}

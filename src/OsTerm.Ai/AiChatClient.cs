using System.Net.ServerSentEvents;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OsTerm.Core.Ports;

namespace OsTerm.Ai;

/// <summary>
/// What the provider clients share: one owned <see cref="HttpClient"/>, the streamed answer read as
/// server-sent events, the model list, and every failure turned into <see cref="AiServiceException"/>
/// (the AI panel catches only that).
/// </summary>
public abstract class AiChatClient : IAiChatClient
{
    private readonly HttpClient _http;

    private protected AiChatClient(Uri baseAddress)
    {
        // Relative paths resolve below the base only when it ends in a slash ("…/v1" would lose "v1").
        var text = baseAddress.AbsoluteUri;
        _http = new HttpClient { BaseAddress = text.EndsWith('/') ? baseAddress : new Uri(text + "/") };
    }

    /// <summary>The POST that asks for a streamed answer.</summary>
    private protected abstract HttpRequestMessage ChatRequest(AiChatRequest request);

    /// <summary>The text piece one event carries, or null for events that carry none.</summary>
    private protected abstract string? TextOf(JsonNode? data);

    /// <summary>The path of the model list, relative to the base address.</summary>
    private protected abstract string ModelsPath { get; }

    private protected virtual IEnumerable<string?> ModelIds(JsonNode? list) =>
        Items(list?["data"]).Select(m => Text(m?["id"]));

    /// <summary>Headers are set once; an empty value (no key) is left out.</summary>
    private protected void Header(string name, string? value)
    {
        if (!string.IsNullOrEmpty(value)) _http.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
    }

    private protected static HttpRequestMessage Post(string path, JsonObject body) =>
        new(HttpMethod.Post, path) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

    private protected static string Role(AiMessage message, string assistant = "assistant") =>
        message.Role == AiRole.User ? "user" : assistant;

    private protected static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    private protected static IEnumerable<JsonNode?> Items(JsonNode? node) => node as JsonArray ?? [];

    public async IAsyncEnumerable<string> StreamAsync(
        AiChatRequest request, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await SendAsync(ChatRequest(request), cancellationToken).ConfigureAwait(false);
        var stream = await Guard(() => response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        await using var events = SseParser.Create(stream).EnumerateAsync(cancellationToken).GetAsyncEnumerator(cancellationToken);
        while (await Guard(() => events.MoveNextAsync().AsTask(), cancellationToken).ConfigureAwait(false))
        {
            // Events already buffered come without a look at the token, so a Stop is checked before each piece.
            cancellationToken.ThrowIfCancellationRequested();
            // OpenAI's form ends with a literal [DONE] rather than JSON.
            if (events.Current.Data == "[DONE]") yield break;
            var text = TextOf(Parse(events.Current.Data));
            if (!string.IsNullOrEmpty(text)) yield return text;
        }
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, ModelsPath), cancellationToken).ConfigureAwait(false);
        var body = await Guard(() => response.Content.ReadAsStringAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        return ModelIds(Parse(body)).OfType<string>().ToList();
    }

    public void Dispose() => _http.Dispose();

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        var response = await Guard(
            () => _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken), cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            var body = await Guard(() => response.Content.ReadAsStringAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
            // All three providers put the reason in error.message; some compatible servers send error as a string.
            string? detail = null;
            try { detail = ErrorText(JsonNode.Parse(body)); } catch (JsonException) { }
            var status = (int)response.StatusCode;
            throw new AiServiceException($"The AI service answered {status} {response.ReasonPhrase}: {detail ?? body}", status);
        }
    }

    private static string? ErrorText(JsonNode? node) => Text(node?["error"]?["message"]) ?? Text(node?["error"]);

    /// <summary>Parses one body or event; an error sent in place of an answer (also mid-stream) is thrown.</summary>
    private static JsonNode? Parse(string json)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (JsonException e) { throw new AiServiceException("The AI service sent an unreadable answer: " + e.Message, null, e); }
        if (node is JsonObject obj && obj["error"] is not null)
            throw new AiServiceException("The AI service reported an error: " + (ErrorText(node) ?? obj["error"]!.ToJsonString()));
        return node;
    }

    /// <summary>
    /// Transport failures become <see cref="AiServiceException"/>. A cancellation the caller asked for stays
    /// a cancellation; any other (the client's timeout) is a failure.
    /// </summary>
    private static async Task<T> Guard<T>(Func<Task<T>> step, CancellationToken cancellationToken)
    {
        try
        {
            return await step().ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException
                                  || (e is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            throw new AiServiceException("The AI service could not be reached: " + e.Message, null, e);
        }
    }
}

/*
 * Runs the AI assistant, the model catalog and the three provider clients over HTTP against an
 * AiServer on a free loopback port, checking the answers it builds from each request. The server
 * quotes the last user message, counts the messages and puts the last line in a bash block. That
 * lets each test read from the answer what the client actually sent.
 */
using OsTerm.Ai;
using OsTerm.Application.Assistant;
using OsTerm.Application.Services;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Stubs;

namespace OsTerm.Tests;

/// <summary>The assistant against stubs/AiServer, the stand-in for the providers' APIs on 127.0.0.1.</summary>
public sealed class AiTests : IDisposable
{
    /// <summary>
    /// The server is started with this key, so any client holding a different key gets a 401.
    /// </summary>
    private const string Key = "sk-test";
    private static readonly string[] Models = ["model-a", "model-b"];

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own server and port, closed
    /// again in Dispose.
    /// </summary>
    private readonly AiServer _server = new(Models, Key);
    /// <summary>
    /// Set by SettingsAsync, so it stays null in tests that never build settings.
    /// </summary>
    private TestVault? _vault;

    public void Dispose()
    {
        _server.Dispose();
        _vault?.Dispose();
    }

    private AiSettings Custom => new()
    {
        Enabled = true, Provider = AiProviderKind.Custom, Model = "model-a",
        BaseUrl = new Uri(_server.BaseAddress, "v1").AbsoluteUri,
    };

    /// <summary>Settings and secret store as the App joins them, on a temp vault.</summary>
    private async Task<SettingsService> SettingsAsync(AiSettings ai, string? key)
    {
        // The key is set only after the save. The stored key follows the settings' AI target, so a
        // key set before the save could be dropped when the save changes that target.
        _vault = await TestVault.CreateAsync();
        var settings = new SettingsService(_vault.Settings, _vault.Secrets);
        await settings.SaveAsync(settings.Current with { Ai = ai });
        if (key is not null) await settings.SetAiApiKeyAsync(key);
        return settings;
    }

    [Fact]
    public async Task AssistantStreamsAnAnswerAboutTheScreenAndSendsTheHistoryNextTime()
    {
        using var assistant = new AiAssistant(new AiChatClientFactory(), await SettingsAsync(Custom, Key));
        const string question = "Which files are here?\nls -la /tmp";

        // The screen text is sent inside the user message, ahead of the question. That is why the
        // quoted lines below show the terminal_screen block and the bash block holds the
        // question's last line.
        var pieces = await assistant.AskAsync(question, "user@host:~$ ls\nnotes.txt", "English").ToListAsync();

        var answer = string.Concat(pieces);
        // The server sends one event per line, so an answer that arrived as a single piece would
        // fail here.
        Assert.True(pieces.Count > 3);
        Assert.Contains("> <terminal_screen>\n> user@host:~$ ls\n> notes.txt\n> </terminal_screen>\n", answer);
        Assert.Contains("Messages: 1, system prompt: yes.", answer);
        // History keeps the question without the screen text, followed by the whole joined answer.
        Assert.Equal([(AiRole.User, question), (AiRole.Assistant, answer)], assistant.History.Select(m => (m.Role, m.Content)));
        Assert.Equal(["ls -la /tmp"], AiAssistant.ExtractCommands(answer));

        // Three messages are sent: the two from history plus the new question.
        var second = string.Concat(await assistant.AskAsync("And hidden ones?", null, "English").ToListAsync());
        Assert.Contains("Messages: 3,", second);
        Assert.Equal(4, assistant.History.Count);
    }

    [Fact]
    public async Task StopMidAnswerEndsTheStreamAndLeavesTheHistoryUnchanged()
    {
        using var assistant = new AiAssistant(new AiChatClientFactory(), await SettingsAsync(Custom, Key));
        using var stop = new CancellationTokenSource();
        int pieces = 0;

        // Cancelling after the second piece ends the enumeration with an
        // OperationCanceledException or a subclass of it. The question and the partial answer are
        // then both left out of History.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            await foreach (var _ in assistant.AskAsync("uptime", null, "English", stop.Token))
                if (++pieces == 2) stop.Cancel();
        });

        Assert.Equal(2, pieces);
        Assert.Empty(assistant.History);
    }

    [Fact]
    public async Task ModelCatalogListsWithTheTypedOrTheSavedKey()
    {
        var settings = await SettingsAsync(Custom, key: null);
        var catalog = new AiModelCatalog(new AiChatClientFactory(), settings);

        Assert.Equal(Models, await catalog.ListAsync(Custom, Key, default));
        await settings.SetAiApiKeyAsync(Key);
        // An empty typed key falls back to the key saved just before.
        Assert.Equal(Models, await catalog.ListAsync(Custom, "", default));
    }

    [Theory]
    [InlineData(AiProviderKind.Anthropic)]
    [InlineData(AiProviderKind.OpenAi)]
    [InlineData(AiProviderKind.Gemini)]
    public async Task EachProviderClientStreamsAndListsModels(AiProviderKind provider)
    {
        var request = new AiChatRequest("Be brief.", [new(AiRole.User, "hi"), new(AiRole.Assistant, "hello"), new(AiRole.User, "uptime")], 100);
        using var client = Client(provider, Key);

        var pieces = await client.StreamAsync(request, default).ToListAsync();

        Assert.True(pieces.Count > 3);
        // The count is 3 whichever way each provider sends the system prompt, because the server
        // leaves system-role messages out of it. The Gemini list comes back as "models/model-a",
        // so it matches only if the client strips that prefix.
        Assert.Equal("You asked:\n> uptime\n\nMessages: 3, system prompt: yes.\n\n```bash\nuptime\n```\n", string.Concat(pieces));
        Assert.Equal(Models, await client.ListModelsAsync(default));
        // Each provider sends its key its own way; the stand-in checks it.
        using var wrong = Client(provider, "wrong");
        var error = await Assert.ThrowsAsync<AiServiceException>(async () => await wrong.StreamAsync(request, default).ToListAsync());
        Assert.Equal(401, error.StatusCode);
    }

    [Fact]
    public async Task AnUnreachableServiceIsAnAiServiceExceptionWithoutStatus()
    {
        // Once the listener is closed, the request gets no HTTP answer at all, so there is no
        // status to report.
        _server.Dispose();
        using var client = Client(AiProviderKind.OpenAi, Key);

        var error = await Assert.ThrowsAsync<AiServiceException>(() => client.ListModelsAsync(default));
        Assert.Null(error.StatusCode);
    }

    /// <summary>
    /// Gemini's wire form lives under /v1beta; the other two live under /v1.
    /// </summary>
    private IAiChatClient Client(AiProviderKind provider, string key) => provider switch
    {
        AiProviderKind.Anthropic => new AnthropicChatClient(key, "model-a", new Uri(_server.BaseAddress, "v1")),
        AiProviderKind.Gemini => new GeminiChatClient(key, "model-a", new Uri(_server.BaseAddress, "v1beta")),
        _ => new OpenAiChatClient(key, "model-a", new Uri(_server.BaseAddress, "v1")),
    };
}

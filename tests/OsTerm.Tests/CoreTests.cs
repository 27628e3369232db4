/*
 * Unit tests for the core model's in-memory rules: clamping of profiles and settings, AI setup
 * checks, base URL acceptance, snippet expansion, port-forward completeness, remote path helpers,
 * permission strings and scheme lookup. No test touches files or shares state.
 */
using OsTerm.Core.Model;

namespace OsTerm.Tests;

public sealed class CoreTests
{
    [Fact]
    public void ProfileSanitizedClampsEachRange()
    {
        // Each numeric field starts out of range, either too high or too low, and the expected
        // tuple lists the bound each one is pulled back to.
        var profile = new ConnectionProfile
        {
            Name = "n", Host = "h", Username = "u", Auth = new AuthMethod.KeyboardInteractive(),
            Port = 70000, FontSize = 2, KeepAliveSeconds = -1, ConnectTimeoutSeconds = 0,
        }.Sanitized();

        Assert.Equal((65535, 8, 0, 5), (profile.Port, profile.FontSize, profile.KeepAliveSeconds, profile.ConnectTimeoutSeconds));
        // A second pass must change nothing, so clamping is idempotent and record equality holds.
        Assert.Equal(profile, profile.Sanitized());
    }

    [Fact]
    public void SettingsSanitizedClampsAndTrims()
    {
        // Whitespace-only text falls back to the default font family, and the padded AI model is
        // trimmed of its spaces.
        var wild = new AppSettings
        {
            FontFamily = "  ", FontSize = 100, ScrollbackLines = -3,
            ConfirmMultilinePaste = false, AllowRemoteClipboardWrite = true, ShowRemoteNotifications = false,
            Ai = new AiSettings { Model = " m ", ContextLines = 99999 },
        }.Sanitized();
        Assert.Equal((AppSettings.DefaultFontFamily, 32, 0), (wild.FontFamily, wild.FontSize, wild.ScrollbackLines));
        Assert.Equal(("m", AiSettings.MaxContextLines), (wild.Ai.Model, wild.Ai.ContextLines));
    }

    /// <summary>
    /// Check reports one problem per row, the first it meets. The disabled row also lacks a model
    /// and a key but reports only Disabled. A custom provider passes with no key when its URL is
    /// acceptable, and Codex passes with neither model nor key.
    /// </summary>
    [Theory]
    [InlineData(false, AiProviderKind.OpenAi, "", "", true, AiSetupProblem.Disabled)]
    [InlineData(true, AiProviderKind.OpenAi, "gpt", "", false, AiSetupProblem.MissingApiKey)]
    [InlineData(true, AiProviderKind.Custom, "m", "http://example.com", false, AiSetupProblem.InvalidBaseUrl)]
    [InlineData(true, AiProviderKind.Custom, "m", "http://127.0.0.1:8080", false, AiSetupProblem.None)]
    [InlineData(true, AiProviderKind.Anthropic, "", "", true, AiSetupProblem.MissingModel)]
    [InlineData(true, AiProviderKind.Codex, "", "", true, AiSetupProblem.None)]
    public void AiCheckNamesTheFirstProblem(bool enabled, AiProviderKind provider, string model, string baseUrl, bool hasKey, AiSetupProblem expected)
    {
        var settings = new AiSettings { Enabled = enabled, Provider = provider, Model = model, BaseUrl = baseUrl };
        Assert.Equal(expected, settings.Check(hasKey));
    }

    /// <summary>
    /// Scheme case is ignored, plain http passes only for a loopback host, a private address is not
    /// enough, and relative URLs fail.
    /// </summary>
    [Theory]
    [InlineData("HTTPS://api.example.com/v1", true)]
    [InlineData("http://localhost:11434", true)]
    [InlineData("http://10.0.0.5", false)]
    [InlineData("ftp://localhost", false)]
    [InlineData("/v1", false)]
    public void AiBaseUrlAllowsHttpOnlyToLoopback(string url, bool acceptable) =>
        Assert.Equal(acceptable, AiSettings.IsAcceptableBaseUrl(url));

    [Fact]
    public void SnippetToInputFillsPlaceholdersAndHonoursTheCursorMarker()
    {
        var profile = new ConnectionProfile { Name = "n", Host = "db01", Port = 2222, Username = "deploy", Auth = new AuthMethod.KeyboardInteractive() };
        var run = new Snippet { Label = "l", Command = "ssh {{user}}@{{host}} -p {{port}}", ExecuteImmediately = true };
        // The cursor marker is dropped from the text and clears the run flag, even though the copy
        // keeps ExecuteImmediately. With no profile, the placeholders stay as written.
        var held = run with { Command = "ls {{cursor}}{{host}}" };

        Assert.Equal(new SnippetInput("ssh deploy@db01 -p 2222", true), run.ToInput(profile));
        Assert.Equal(new SnippetInput("ls db01", false), held.ToInput(profile));
        Assert.Equal(new SnippetInput("ls {{host}}", false), held.ToInput(null));
    }

    [Fact]
    public void PortForwardCompletenessDependsOnKind()
    {
        // A local rule with only a bind port is incomplete, while a dynamic rule needs just a
        // non-zero bind port.
        Assert.True(new PortForwardRule { Kind = PortForwardKind.Dynamic, BindPort = 1080 }.IsComplete);
        Assert.False(new PortForwardRule { Kind = PortForwardKind.Local, BindPort = 8080 }.IsComplete);
        Assert.True(new PortForwardRule { Kind = PortForwardKind.Remote, BindPort = 8080, TargetHost = "web", TargetPort = 80 }.IsComplete);
        Assert.False(new PortForwardRule { Kind = PortForwardKind.Dynamic, BindPort = 0 }.IsComplete);
    }

    [Fact]
    public void RemotePathRules()
    {
        // ParentOf ignores a trailing slash, so /etc/ gives /. ShellQuote closes the quote, writes
        // an escaped quote and reopens, because a single quote cannot appear inside single quotes.
        Assert.Equal("/var/log", RemotePath.Join("/var/", "log"));
        Assert.Equal("/", RemotePath.ParentOf("/etc/"));
        Assert.Equal("/var", RemotePath.ParentOf("/var/log"));
        Assert.False(RemotePath.IsValidName(".."));
        Assert.False(RemotePath.IsValidName("a/b"));
        Assert.True(RemotePath.IsValidName("notes.txt"));
        Assert.Equal(@"'it'\''s'", RemotePath.ShellQuote("it's"));
    }

    [Fact]
    public void PermissionStringShowsKindAndTriplets()
    {
        // A symlink shows l even when IsDirectory is set. Each three-bit group reads as rwx for
        // owner, group and other, so 0b110_000_000 gives rw-------.
        RemoteFile File(bool dir, bool link, int mode) => new()
        {
            Name = "f", Path = "/f", IsDirectory = dir, IsSymlink = link, SizeBytes = 0,
            Modified = DateTimeOffset.UnixEpoch, Permissions = mode,
        };
        Assert.Equal("drwxr-xr-x", File(true, false, 0b111_101_101).PermissionString);
        Assert.Equal("lrw-------", File(true, true, 0b110_000_000).PermissionString);
    }

    [Fact]
    public void SchemesAreFoundByExactIdElseDefault()
    {
        // Ids match case-sensitively, and a miss returns the Default instance itself, checked by
        // reference.
        Assert.Equal("dracula", BuiltInSchemes.ById("dracula").Id);
        Assert.Same(BuiltInSchemes.Default, BuiltInSchemes.ById("Dracula"));
    }
}

/*
 * Converts between core model objects and the vault's serializable DTOs, with one ToDto/FromDto
 * pair per record kind and no IO or encryption. Enums and auth or forward variants are written as
 * strings. They are parsed back with fallbacks, so an unrecognized string becomes a default value
 * instead of throwing. Loaded profiles and settings are returned through Sanitized(). Port
 * forwards are mapped by private overloads nested inside profile mapping. SSH keys take their
 * private key bytes as a separate argument on write and leave them off the SshKey on read.
 */
using OsTerm.Core.Model;

namespace OsTerm.Data.Vault;

/// <summary>
/// 코어 모델 ↔ 볼트 DTO 매핑(순수 함수 — IO/암호화 없음). 프로파일·설정 DTO에는 비밀
/// 평문이 들어가지 않는다: 프로파일은 <c>SecretRef</c>(불투명 참조)만, 설정은
/// AI API 키 참조만 담는다. 키 DTO만 개인키 바이트를 담는다.
/// </summary>
internal static class Mapping
{
    /// <summary>
    /// Each auth variant maps to a fixed string, and anything unmatched falls to "ask". The 'as'
    /// casts give null for non-matching variants, so a password profile stores SecretRef but leaves
    /// KeyId and PassphraseRef null. ToList builds new lists, so later changes to the DTO lists do
    /// not reach the profile.
    /// </summary>
    public static ProfileDto ToDto(ConnectionProfile p)
    {
        return new ProfileDto
        {
            Id = p.Id,
            Name = p.Name,
            Host = p.Host,
            Port = p.Port,
            Username = p.Username,
            AuthKind = p.Auth switch
            {
                AuthMethod.Password => "password",
                AuthMethod.PublicKey => "key",
                AuthMethod.KeyboardInteractive => "interactive",
                _ => "ask",
            },
            SecretRef = (p.Auth as AuthMethod.Password)?.SecretRef,
            KeyId = (p.Auth as AuthMethod.PublicKey)?.KeyId,
            PassphraseRef = (p.Auth as AuthMethod.PublicKey)?.PassphraseRef,
            StartupCommand = p.StartupCommand,
            ColorSchemeId = p.ColorSchemeId,
            FontSize = p.FontSize,
            JumpHostIds = p.JumpHostIds.ToList(),
            PortForwards = p.PortForwards.Select(ToDto).ToList(),
            KeepAliveSeconds = p.KeepAliveSeconds,
            ConnectTimeoutSeconds = p.ConnectTimeoutSeconds,
            KeepTabOnDisconnect = p.KeepTabOnDisconnect,
            Group = p.Group,
            SortOrder = p.SortOrder,
        };
    }

    /// <summary>
    /// Auth decoding is lossy: "password" without SecretRef, "key" without KeyId, and any unknown
    /// string all become AskEveryTime. For example, AuthKind "key" with KeyId null yields
    /// AskEveryTime. A null or empty ColorSchemeId falls back to the built-in default scheme id.
    /// </summary>
    public static ConnectionProfile FromDto(ProfileDto d)
    {
        // Forward rules whose Kind is not recognized come back as null, and OfType drops them. A
        // profile stored with kinds "local" and "tunnel" therefore loads with one rule.
        var profile = new ConnectionProfile
        {
            Id = d.Id,
            Name = d.Name,
            Host = d.Host,
            Port = d.Port,
            Username = d.Username,
            Auth = d.AuthKind switch
            {
                "password" when d.SecretRef is not null => new AuthMethod.Password(d.SecretRef),
                "key" when d.KeyId is not null => new AuthMethod.PublicKey(d.KeyId.Value, d.PassphraseRef),
                "interactive" => AuthMethod.KeyboardInteractive.Instance,
                _ => AuthMethod.AskEveryTime.Instance,
            },
            StartupCommand = d.StartupCommand,
            ColorSchemeId = d.ColorSchemeId is { Length: > 0 } scheme ? scheme : BuiltInSchemes.Default.Id,
            FontSize = d.FontSize,
            JumpHostIds = [.. d.JumpHostIds],
            PortForwards = [.. d.PortForwards.Select(FromDto).OfType<PortForwardRule>()],
            KeepAliveSeconds = d.KeepAliveSeconds,
            ConnectTimeoutSeconds = d.ConnectTimeoutSeconds,
            KeepTabOnDisconnect = d.KeepTabOnDisconnect,
            Group = d.Group,
            SortOrder = d.SortOrder,
        };
        // The assembled profile is returned through Sanitized() rather than directly, so whatever
        // corrections it applies also cover values read from disk.
        return profile.Sanitized();
    }

    /// <summary>
    /// Only Remote and Dynamic get their own strings; every other kind value is written as "local".
    /// </summary>
    private static PortForwardDto ToDto(PortForwardRule r)
        => new()
        {
            Kind = r.Kind switch
            {
                PortForwardKind.Remote => "remote",
                PortForwardKind.Dynamic => "dynamic",
                _ => "local",
            },
            BindHost = r.BindHost,
            BindPort = r.BindPort,
            TargetHost = r.TargetHost,
            TargetPort = r.TargetPort,
        };

    /// <summary>
    /// Returns null instead of guessing a kind, leaving the caller to filter it out.
    /// </summary>
    private static PortForwardRule? FromDto(PortForwardDto d)
    {
        // Matching is exact and case-sensitive, so "Local" or "LOCAL" yields null and the rule is
        // dropped.
        PortForwardKind? kind = d.Kind switch
        {
            "local" => PortForwardKind.Local,
            "remote" => PortForwardKind.Remote,
            "dynamic" => PortForwardKind.Dynamic,
            _ => null,
        };

        // An empty or null BindHost is replaced with PortForwardRule.Loopback; ports and
        // TargetHost are copied unchanged.
        return kind is null
            ? null
            : new PortForwardRule
            {
                Kind = kind.Value,
                BindHost = d.BindHost is { Length: > 0 } bindHost ? bindHost : PortForwardRule.Loopback,
                BindPort = d.BindPort,
                TargetHost = d.TargetHost,
                TargetPort = d.TargetPort,
            };
    }

    /// <summary>
    /// Snippets copy field for field in both directions, so a round trip keeps every value,
    /// including a null ProfileId.
    /// </summary>
    public static SnippetDto ToDto(Snippet s)
        => new()
        {
            Id = s.Id,
            Label = s.Label,
            Command = s.Command,
            Folder = s.Folder,
            ExecuteImmediately = s.ExecuteImmediately,
            SortOrder = s.SortOrder,
            ProfileId = s.ProfileId,
        };

    public static Snippet FromDto(SnippetDto d)
        => new()
        {
            Id = d.Id,
            Label = d.Label,
            Command = d.Command,
            Folder = d.Folder,
            ExecuteImmediately = d.ExecuteImmediately,
            SortOrder = d.SortOrder,
            ProfileId = d.ProfileId,
        };

    /// <summary>
    /// The key bytes come from the privateKey argument, not from k. FromDto does not copy
    /// PrivateKey back, so callers that need the bytes must read them from the DTO themselves.
    /// </summary>
    public static SshKeyDto ToDto(SshKey k, byte[] privateKey)
        => new()
        {
            Id = k.Id,
            Name = k.Name,
            Format = k.Format.ToString(),
            Algorithm = k.Algorithm.ToString(),
            Bits = k.Bits,
            IsEncrypted = k.IsEncrypted,
            FingerprintSha256 = k.FingerprintSha256,
            PublicKeyLine = k.PublicKeyLine,
            ImportedAt = k.ImportedAt,
            PrivateKey = privateKey,
        };

    /// <summary>
    /// Format and Algorithm use the enum names written by ToDto. A string that TryParse rejects
    /// becomes OpenSsh or Unknown respectively.
    /// </summary>
    public static SshKey FromDto(SshKeyDto d)
        => new()
        {
            Id = d.Id,
            Name = d.Name,
            Format = Enum.TryParse<KeyFormat>(d.Format, out var f) ? f : KeyFormat.OpenSsh,
            Algorithm = Enum.TryParse<KeyAlgorithm>(d.Algorithm, out var a) ? a : KeyAlgorithm.Unknown,
            Bits = d.Bits,
            IsEncrypted = d.IsEncrypted,
            FingerprintSha256 = d.FingerprintSha256,
            PublicKeyLine = d.PublicKeyLine,
            ImportedAt = d.ImportedAt,
        };

    public static KnownHostDto ToDto(KnownHost h)
        => new()
        {
            Id = h.Id,
            Host = h.Host,
            Port = h.Port,
            KeyType = h.KeyType,
            PublicKeyBase64 = h.PublicKeyBase64,
            FingerprintSha256 = h.FingerprintSha256,
            AcceptedAt = h.AcceptedAt,
        };

    /// <summary>
    /// Plain field copy with no defaults or validation applied on load.
    /// </summary>
    public static KnownHost FromDto(KnownHostDto d)
        => new()
        {
            Id = d.Id,
            Host = d.Host,
            Port = d.Port,
            KeyType = d.KeyType,
            PublicKeyBase64 = d.PublicKeyBase64,
            FingerprintSha256 = d.FingerprintSha256,
            AcceptedAt = d.AcceptedAt,
        };

    /// <summary>
    /// Enums are written with ToString so that Enum.TryParse in FromDto reads the same names back.
    /// The AI section stores only ApiKeyRef, never the key itself.
    /// </summary>
    public static SettingsDto ToDto(AppSettings s)
        => new()
        {
            FontFamily = s.FontFamily,
            FontSize = s.FontSize,
            ColorSchemeId = s.ColorSchemeId,
            ScrollbackLines = s.ScrollbackLines,
            CursorShape = s.CursorShape.ToString(),
            CursorBlink = s.CursorBlink,
            CopyOnSelect = s.CopyOnSelect,
            ConfirmMultilinePaste = s.ConfirmMultilinePaste,
            AllowRemoteClipboardWrite = s.AllowRemoteClipboardWrite,
            ShowRemoteNotifications = s.ShowRemoteNotifications,
            DefaultLocalShellId = s.DefaultLocalShellId,
            Ai = new AiSettingsDto
            {
                Enabled = s.Ai.Enabled,
                Provider = s.Ai.Provider.ToString(),
                Model = s.Ai.Model,
                BaseUrl = s.Ai.BaseUrl,
                ApiKeyRef = s.Ai.ApiKeyRef,
                ContextLines = s.Ai.ContextLines,
            },
        };

    /// <summary>
    /// ColorSchemeId is replaced by the Id of whatever BuiltInSchemes.ById returns for the stored
    /// value. Unparseable CursorShape or Provider strings fall back to Block and Anthropic.
    /// </summary>
    public static AppSettings FromDto(SettingsDto d)
    {
        var settings = new AppSettings
        {
            FontFamily = d.FontFamily,
            FontSize = d.FontSize,
            ColorSchemeId = BuiltInSchemes.ById(d.ColorSchemeId).Id,
            ScrollbackLines = d.ScrollbackLines,
            CursorShape = Enum.TryParse<CursorShape>(d.CursorShape, out var cs) ? cs : CursorShape.Block,
            CursorBlink = d.CursorBlink,
            CopyOnSelect = d.CopyOnSelect,
            ConfirmMultilinePaste = d.ConfirmMultilinePaste,
            AllowRemoteClipboardWrite = d.AllowRemoteClipboardWrite,
            ShowRemoteNotifications = d.ShowRemoteNotifications,
            DefaultLocalShellId = d.DefaultLocalShellId,
            Ai = new AiSettings
            {
                Enabled = d.Ai.Enabled,
                Provider = Enum.TryParse<AiProviderKind>(d.Ai.Provider, out var p) ? p : AiProviderKind.Anthropic,
                Model = d.Ai.Model,
                BaseUrl = d.Ai.BaseUrl,
                ApiKeyRef = d.Ai.ApiKeyRef,
                ContextLines = d.Ai.ContextLines,
            },
        };
        // As with profiles, Sanitized() runs after all fields are set, so it sees the fully
        // decoded settings, including the nested AI section.
        return settings.Sanitized();
    }
}

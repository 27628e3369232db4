using System.Text.Json.Serialization;

using OsTerm.Core.Model;

namespace OsTerm.Data.Vault;

/// <summary>
/// <para>볼트 파일 최상위 문서(Vault 평문 페이로드).
/// 스키마(profiles/snippets/ssh_keys/known_hosts/secrets/settings)와
/// AES-256-GCM 볼트 암호화 방식을 살린 설계.</para>
///
/// <para>설계 차이(명시): 항목별 저장·쿼리 가능한 SQLite 대신, 문서 전체를 하나의
/// <see cref="System.Text.Json"/> 페이로드로 보고 AES-256-GCM로 한 번에 봉투화한다.
/// 비밀값 격리 원칙은 그대로다 — <see cref="Secrets"/>에만 비밀 평문이
/// 담기고, 다른 항목은 <c>SecretRef</c>(불투명 키)만 참조한다. <see cref="NextId"/>는
/// 항목 ID 발급용 단조 증가 값이다.</para>
/// </summary>
internal sealed class VaultDocument
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// New documents are stamped with CurrentVersion. JSON without this field also reads back as
    /// CurrentVersion, because System.Text.Json keeps the initializer value for absent properties.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;

    /// <summary>
    /// On a fresh document the first ID that TakeId issues is 1.
    /// </summary>
    public long NextId { get; set; } = 1;

    public List<ProfileDto> Profiles { get; set; } = [];

    public List<SnippetDto> Snippets { get; set; } = [];

    public List<SshKeyDto> Keys { get; set; } = [];

    public List<KnownHostDto> KnownHosts { get; set; } = [];

    /// <summary>불투명 참조 키 → 비밀 평문.</summary>
    public Dictionary<string, string> Secrets { get; set; } = [];

    /// <summary>다음 ID(단조 증가)를 발급하고 <see cref="NextId"/>를 올린다.</summary>
    public long TakeId()
    {
        // Returns the current value and then advances it. With NextId at 5, the call yields 5 and
        // leaves NextId at 6.
        var id = NextId;
        NextId = id + 1;
        return id;
    }
}

/// <summary>접속 프로파일 행(profiles 스키마). 비밀값은 들어 있지 않다 — 비밀 정보는 참조 키로만 가리킨다.</summary>
internal sealed class ProfileDto
{
    public long Id { get; set; }

    public string Name { get; set; } = "";

    public string Host { get; set; } = "";

    /// <summary>
    /// These initializers also supply the value when stored JSON omits a field. For example, a
    /// profile without a port reads back as 22.
    /// </summary>
    public int Port { get; set; } = ConnectionProfile.DefaultSshPort;

    public string Username { get; set; } = "";

    /// <summary>인증 종류: "password" | "key" | "interactive" | "ask"(<see cref="Mapping"/> 참조).</summary>
    public string AuthKind { get; set; } = "";

    /// <summary>
    /// Set only for password auth. KeyId and PassphraseRef are set only for key auth, and other
    /// kinds leave all three null.
    /// </summary>
    public string? SecretRef { get; set; }

    public long? KeyId { get; set; }

    public string? PassphraseRef { get; set; }

    public string StartupCommand { get; set; } = "";

    public string ColorSchemeId { get; set; } = "";

    public int FontSize { get; set; } = ConnectionProfile.DefaultFontSize;

    public List<long> JumpHostIds { get; set; } = [];

    public List<PortForwardDto> PortForwards { get; set; } = [];

    public int KeepAliveSeconds { get; set; } = ConnectionProfile.DefaultKeepAliveSeconds;

    public int ConnectTimeoutSeconds { get; set; } = ConnectionProfile.DefaultConnectTimeoutSeconds;

    public bool KeepTabOnDisconnect { get; set; } = true;

    public string Group { get; set; } = "";

    public int SortOrder { get; set; }
}

/// <summary>프로파일에 포함되는 포워딩 규칙 — <see cref="ProfileDto"/>에 내장된다(port_forwards 개념을 문서 내 리스트로 표현).</summary>
internal sealed class PortForwardDto
{
    /// <summary>"local" | "remote" | "dynamic".</summary>
    public string Kind { get; set; } = "";

    public string BindHost { get; set; } = "";

    public int BindPort { get; set; }

    public string TargetHost { get; set; } = "";

    public int TargetPort { get; set; }
}

/// <summary>명령 스니펫 행(snippets 스키마).</summary>
internal sealed class SnippetDto
{
    public long Id { get; set; }

    public string Label { get; set; } = "";

    public string Command { get; set; } = "";

    public string Folder { get; set; } = "";

    public bool ExecuteImmediately { get; set; }

    public int SortOrder { get; set; }

    public long? ProfileId { get; set; }
}

/// <summary>저장된 SSH 키 행(ssh_keys 스키마). 개인키 바이트는 볼트 문서 안에 담긴다.</summary>
internal sealed class SshKeyDto
{
    /// <summary>
    /// System.Text.Json writes the PrivateKey bytes as a Base64 string inside the payload.
    /// </summary>
    public long Id { get; set; }

    public string Name { get; set; } = "";

    public string Format { get; set; } = "";

    public string Algorithm { get; set; } = "";

    public int Bits { get; set; }

    public bool IsEncrypted { get; set; }

    public string FingerprintSha256 { get; set; } = "";

    public string PublicKeyLine { get; set; } = "";

    public DateTimeOffset ImportedAt { get; set; }

    /// <summary>원본 개인키 바이트.</summary>
    public byte[] PrivateKey { get; set; } = [];
}

/// <summary>known_hosts 행(known_hosts 스키마).</summary>
internal sealed class KnownHostDto
{
    public long Id { get; set; }

    public string Host { get; set; } = "";

    public int Port { get; set; }

    public string KeyType { get; set; } = "";

    public string PublicKeyBase64 { get; set; } = "";

    public string FingerprintSha256 { get; set; } = "";

    public DateTimeOffset AcceptedAt { get; set; }
}

/// <summary>영속화되는 앱 설정(settings 키-값 저장소를 타입화된 DTO로 표현).</summary>
internal sealed class SettingsDto
{
    public string FontFamily { get; set; } = AppSettings.DefaultFontFamily;

    public int FontSize { get; set; } = ConnectionProfile.DefaultFontSize;

    public string ColorSchemeId { get; set; } = BuiltInSchemes.Default.Id;

    public int ScrollbackLines { get; set; } = AppSettings.DefaultScrollbackLines;

    /// <summary>"Block" | "Underline" | "Bar".</summary>
    public string CursorShape { get; set; } = "Block";

    public bool CursorBlink { get; set; } = true;

    public bool CopyOnSelect { get; set; }

    public bool ConfirmMultilinePaste { get; set; } = true;

    public bool AllowRemoteClipboardWrite { get; set; } = true;

    public bool ShowRemoteNotifications { get; set; } = true;

    public string DefaultLocalShellId { get; set; } = "";

    public AiSettingsDto Ai { get; set; } = new();
}

internal sealed class AiSettingsDto
{
    public bool Enabled { get; set; }

    /// <summary>
    /// This default is also the fallback FromDto uses when the stored provider name does not parse.
    /// </summary>
    public string Provider { get; set; } = "Anthropic";

    public string Model { get; set; } = "";

    public string BaseUrl { get; set; } = "";

    public string ApiKeyRef { get; set; } = "";

    public int ContextLines { get; set; } = AiSettings.DefaultContextLines;
}

/// <summary>평문 JSON 백업 봉투. 볼트 문서에 더해 앱 설정까지 한 번에 옮긴다.</summary>
internal sealed class BackupDocument
{
    /// <summary>
    /// This envelope embeds the whole VaultDocument, so Secrets and private-key bytes travel in it
    /// unencrypted.
    /// </summary>
    public VaultDocument Vault { get; set; } = new();

    public SettingsDto Settings { get; set; } = new();
}

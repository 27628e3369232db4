namespace OsTerm.Core.Model;

/// <summary>
/// A saved SSH connection.
/// <para>
/// Immutable. The dialog presents a whole profile and hands one back rather than each control
/// mutating a shared object, so a half-finished edit can never leak out the Save path.
/// </para>
/// </summary>
public sealed record ConnectionProfile
{
    /// <summary>
    /// Sanitized enforces these bounds by clamping, never by rejecting. A port of 0 becomes 1, and
    /// 70000 becomes 65535. The keep-alive floor is 0 because zero means keep-alives are off, so a
    /// negative interval turns them off. The connect timeout has no such off value: 0 or a negative
    /// number becomes MinConnectTimeoutSeconds, which is 5. Every default lies inside its range, so
    /// a freshly built profile passes through Sanitized unchanged. The font bounds 8 to 32 and the
    /// default 13 are the same numbers AppSettings writes as literals, so keep the two in step.
    /// Sanitized leaves the strings, JumpHostIds and PortForwards untouched: Host and Username are
    /// not trimmed, and they appear in DisplayTarget exactly as stored. For example, user deploy,
    /// host db01 and port 2222 display as deploy@db01:2222.
    /// </summary>
    public const int DefaultSshPort = 22;

    /// <summary>
    /// The default terminal text size in points for a profile.
    /// </summary>
    public const int DefaultFontSize = 13;

    /// <summary>
    /// The default interval between keep-alive probes, in seconds.
    /// </summary>
    public const int DefaultKeepAliveSeconds = 30;

    /// <summary>
    /// How long a connect attempt waits before giving up, in seconds.
    /// </summary>
    public const int DefaultConnectTimeoutSeconds = 15;

    /// <summary>The smallest valid port number.</summary>
    public const int MinPort = 1;

    /// <summary>The largest port number a TCP port can take.</summary>
    public const int MaxPort = 65535;

    /// <summary>The smallest terminal font size the settings dialog offers.</summary>
    public const int MinFontSize = 8;

    /// <summary>The largest terminal font size the settings dialog offers.</summary>
    public const int MaxFontSize = 32;

    /// <summary>The largest keep-alive interval the settings dialog offers, an hour.</summary>
    public const int MaxKeepAliveSeconds = 3600;

    /// <summary>The shortest connect timeout the settings dialog offers.</summary>
    public const int MinConnectTimeoutSeconds = 5;

    /// <summary>The largest connect timeout the settings dialog offers, five minutes.</summary>
    public const int MaxConnectTimeoutSeconds = 300;

    /// <summary>
    /// Synthetic key, assigned by the store.
    /// </summary>
    public long Id { get; init; }

    /// <summary>The user's label for this connection; free text, not a key.</summary>
    public required string Name { get; init; }

    /// <summary>Hostname or IP address: LAN, corporate VPN, or public Internet.</summary>
    public required string Host { get; init; }

    /// <summary>
    /// TCP port of the remote sshd.
    /// <para><c>1 to 65535</c>, 22 by default.</para>
    /// </summary>
    public int Port { get; init; } = DefaultSshPort;

    /// <summary>Remote account name, as the server sees it in passwd.</summary>
    public required string Username { get; init; }

    /// <summary>
    /// How to authenticate — see <see cref="AuthMethod"/>.
    /// </summary>
    public required AuthMethod Auth { get; init; }

    /// <summary>
    /// Optional command sent to the shell once the interactive connection is ready — "cd /var/log",
    /// "exec zsh". Blank sends nothing.
    /// </summary>
    public string StartupCommand { get; init; } = "";

    /// <summary>
    /// The <see cref="TerminalColorScheme"/> this profile's terminal is painted with, by its unique id.
    /// </summary>
    public string ColorSchemeId { get; init; } = "one_dark";

    /// <summary>
    /// Terminal text size in points for this connection.
    /// <para><c>MinFontSize to MaxFontSize</c>, <c>DefaultFontSize</c> by default.</para>
    /// </summary>
    public int FontSize { get; init; } = DefaultFontSize;

    /// <summary>Ids of the <see cref="ConnectionProfile"/>s tunnelled through, in hop order —
    /// entry 0 is dialled first, the last drops us at <see cref="Host"/>.</summary>
    public IReadOnlyList<long> JumpHostIds { get; init; } = [];

    /// <summary>
    /// Port forwards for this connection.
    /// </summary>
    public IReadOnlyList<PortForwardRule> PortForwards { get; init; } = [];

    /// <summary>
    /// Seconds between keep-alive probes. Zero turns keep-alives off.
    /// </summary>
    public int KeepAliveSeconds { get; init; } = DefaultKeepAliveSeconds;

    /// <summary>
    /// How long to wait for the connection handshake before giving up.
    /// <para><c>MinConnectTimeoutSeconds to MaxConnectTimeoutSeconds</c>, <c>DefaultConnectTimeoutSeconds</c> by default.</para>
    /// </summary>
    public int ConnectTimeoutSeconds { get; init; } = DefaultConnectTimeoutSeconds;

    /// <summary>
    /// Whether the tab stays open after the connection ends.
    /// </summary>
    public bool KeepTabOnDisconnect { get; init; } = true;

    /// <summary>
    /// Project key for grouping. Empty means uncategorised.
    /// </summary>
    public string Group { get; init; } = "";

    /// <summary>
    /// Integer ordering within a group — lower numbers sort first.
    /// </summary>
    public int SortOrder { get; init; }

    /// <summary>
    /// The human-readable destination shown underneath <see cref="Name"/>. Derived rather than
    /// stored, so it can never drift from the three fields it is made of.
    /// </summary>
    public string DisplayTarget => $"{Username}@{Host}:{Port}";

    /// <summary>
    /// Returns a copy with the port, font size, keep-alive interval and connect timeout clamped
    /// into their ranges. A profile already in range yields an equal value.
    /// </summary>
    public ConnectionProfile Sanitized() => this with
    {
        Port = Math.Clamp(Port, MinPort, MaxPort),
        FontSize = Math.Clamp(FontSize, MinFontSize, MaxFontSize),
        KeepAliveSeconds = Math.Clamp(KeepAliveSeconds, 0, MaxKeepAliveSeconds),
        ConnectTimeoutSeconds = Math.Clamp(ConnectTimeoutSeconds, MinConnectTimeoutSeconds, MaxConnectTimeoutSeconds),
    };
}

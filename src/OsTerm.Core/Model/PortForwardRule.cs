/*
 * Describes one forwarding rule to be registered on a session. BindHost starts as the loopback
 * address, and IsComplete checks whether the rule has what it needs.
 */
namespace OsTerm.Core.Model;

/// <summary>A port forwarding rule that can be registered on an open SSH session.</summary>
public sealed record PortForwardRule
{
    public required PortForwardKind Kind { get; init; }

    public string BindHost { get; init; } = Loopback;

    public required int BindPort { get; init; }

    public string TargetHost { get; init; } = "";

    public int TargetPort { get; init; }

    /// <summary>
    /// The bind port must lie within ConnectionProfile's port range. A Dynamic rule needs no
    /// target. Every other kind also needs a non-blank TargetHost and an in-range TargetPort, so
    /// such a rule left with TargetHost empty is incomplete.
    /// </summary>
    public bool IsComplete =>
        BindPort is >= ConnectionProfile.MinPort and <= ConnectionProfile.MaxPort &&
        (Kind == PortForwardKind.Dynamic ||
         (!string.IsNullOrWhiteSpace(TargetHost) && TargetPort is >= ConnectionProfile.MinPort and <= ConnectionProfile.MaxPort));

    public const string Loopback = "127.0.0.1";
}

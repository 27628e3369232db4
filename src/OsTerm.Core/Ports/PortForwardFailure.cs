using OsTerm.Core.Model;

namespace OsTerm.Core.Ports;

/// <summary>A port-forward listener that failed to come up (bind conflict or transport error), reported as a warning in the tab's status bar.</summary>
/// <param name="Rule">The rule whose listener failed.</param>
/// <param name="Message">Human-readable cause.</param>
public sealed record PortForwardFailure(PortForwardRule Rule, string Message);

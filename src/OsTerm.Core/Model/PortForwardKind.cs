namespace OsTerm.Core.Model;

/// <summary>The kind of a port forward. The order is the profile editor's list order.</summary>
public enum PortForwardKind
{
    Local = 0,
    Remote = 1,
    Dynamic = 2,
}

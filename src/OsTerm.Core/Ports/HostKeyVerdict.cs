namespace OsTerm.Core.Ports;

/// <summary>A host key against the known hosts: it matches, the host is not known yet, or the known key differs.</summary>
public enum HostKeyVerdict
{
    Trusted,
    New,
    Changed,
}

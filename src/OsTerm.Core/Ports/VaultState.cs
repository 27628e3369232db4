namespace OsTerm.Core.Ports;

/// <summary>Where the vault stands. Closed is 0: a disposed vault goes back to it.</summary>
public enum VaultState
{
    Closed = 0,
    Open,
    Locked,
    Damaged,
}

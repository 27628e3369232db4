namespace OsTerm.Core.Model;

/// <summary>The public-key algorithm of a stored key. Stored by name.</summary>
public enum KeyAlgorithm
{
    Unknown,
    Rsa,
    Ecdsa,
    Ed25519,
}

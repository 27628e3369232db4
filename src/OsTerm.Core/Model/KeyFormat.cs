namespace OsTerm.Core.Model;

/// <summary>The file format a private key was imported from. Stored by name.</summary>
public enum KeyFormat
{
    OpenSsh,

    /// <summary>PEM-armoured PKCS#1 or SEC1.</summary>
    Pem,
    Pkcs8,
    PuTTY,
    SshCom,
}

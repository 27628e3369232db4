namespace OsTerm.Data;

/// <summary>Where OSTerm keeps its files: the vault and the settings beside it.</summary>
public sealed class AppDataPaths
{
    /// <summary>Tests pass a temp folder; the App uses <see cref="Default"/>.</summary>
    public AppDataPaths(string root)
    {
        Root = root;
    }

    public string Root { get; }

    /// <summary>The encrypted vault file.</summary>
    public string Vault => Path.Combine(Root, "vault.bin");

    /// <summary>The plain JSON settings file; it holds no secrets, only the AI key's reference.</summary>
    public string Settings => Path.Combine(Root, "settings.json");

    /// <summary>
    /// The per-user local folder, created when missing. Local, not roaming: the DPAPI key that
    /// protects the vault does not travel to other machines.
    /// </summary>
    public static AppDataPaths Default()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "OSTerm");
        Directory.CreateDirectory(root);
        return new AppDataPaths(root);
    }
}

using System.Runtime.Versioning;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.ConPty;

/// <summary>
///     Local shell host: discovery finds the probable Windows shells from known
///     locations and PATH, none needing more than existence to count as available;
///     sessions run inside a PseudoConsole.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsShellHost : ILocalShellHost {
    /// <summary>
    /// Named like System.Environment and so hides it, which is why the rest of the class spells
    /// System.Environment out. Every started session gets these variables, so COLORTERM advertises
    /// 24-bit colour.
    /// </summary>
    private static readonly Dictionary<string, string> Environment = new() {
        ["COLORTERM"] = "truecolor",
        ["TERM_PROGRAM"] = "OSTerm"
    };

    public IReadOnlyList<LocalShell> DiscoverShells() {
        var shells = new List<LocalShell>();
        var system = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
        var programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);

        // PowerShell 7 ahead of the inbox one: PATH first, then the standard
        // install location, which is sometimes missing from PATH.
        var pwsh = FindOnPath("pwsh.exe") ?? Existing(Path.Combine(programFiles, "PowerShell", "7", "pwsh.exe"));
        if (pwsh != null) {
            shells.Add(new LocalShell("pwsh", "PowerShell", pwsh, "-NoLogo"));
        }

        var powershell = Existing(Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe"));
        if (powershell != null) {
            shells.Add(new LocalShell("powershell", "Windows PowerShell", powershell, "-NoLogo"));
        }

        // cmd.exe belongs to every Windows installation; show it explicitly so
        // the picker never ends up without an obvious basic choice.
        var cmd = Existing(Path.Combine(system, "cmd.exe"));
        if (cmd != null) {
            shells.Add(new LocalShell("cmd", "Command Prompt", cmd, ""));
        }

        var wsl = Existing(Path.Combine(system, "wsl.exe"));
        if (wsl != null) {
            foreach (var distro in WslDistributions()) {
                // The name is placed in double quotes unescaped; only the character check in
                // IsSafeDistroName keeps a quote or space from splitting the arguments.
                shells.Add(new LocalShell("wsl:" + distro, distro, wsl, "-d \"" + distro + "\" --cd ~"));
            }
        }

        var gitBash = Existing(Path.Combine(programFiles, "Git", "bin", "bash.exe"));
        if (gitBash != null) {
            shells.Add(new LocalShell("gitbash", "Git Bash", gitBash, "--login -i"));
        }

        return shells;
    }

    public Task<ITerminalConnection> StartAsync(LocalShell shell, TerminalSize size,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(shell);
        // Start is synchronous, so it runs off the caller's thread; the token only cancels before
        // the task begins.
        return Task.Run(() => {
            try {
                return (ITerminalConnection)ConPtyConnection.Start(shell, size, Environment);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                             or System.ComponentModel.Win32Exception) {
                throw new LocalShellException(ex.Message, ex);
            }
        }, cancellationToken);
    }

    /// <summary>
    ///     Installed WSL distributions from the per-user registry hive. wsl.exe
    ///     itself only offers the default distribution, and only lists the rest in
    ///     Unicode on some machines in some terminals, hence the registry.
    /// </summary>
    private static IEnumerable<string> WslDistributions() {
        using var lxss = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Lxss");
        if (lxss == null) {
            // Without this key no WSL entries appear, even when wsl.exe exists.
            yield break;
        }

        foreach (var guid in lxss.GetSubKeyNames()) {
            using var key = lxss.OpenSubKey(guid);
            // Keys without a string DistributionName, or with an unsafe one, are skipped silently.
            if (key?.GetValue("DistributionName") is string name && IsSafeDistroName(name)) {
                yield return name;
            }
        }
    }

    /// <summary>
    ///     WSL refuses distribution names from Windows that contain anything its
    ///     own naming rules (a-z A-Z 0-9 - . _) do not allow.
    /// </summary>
    private static bool IsSafeDistroName(string name) =>
        name.Length is > 0 and <= 64 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    private static string? FindOnPath(string exe) {
        var path = System.Environment.GetEnvironmentVariable("PATH") ?? "";
        // First match wins, following PATH order; an unset PATH yields null.
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)) {
            var candidate = Path.Combine(directory.Trim(), exe);
            if (File.Exists(candidate)) {
                return candidate;
            }
        }

        return null;
    }

    private static string? Existing(string path) => File.Exists(path) ? path : null;
}

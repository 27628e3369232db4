using System.Diagnostics;
using System.Net.Sockets;

namespace OsTerm.Tests;

/// <summary>
/// A real OpenSSH server on 127.0.0.1 and a free port, from a temp config and a fresh host key.
/// Logins go to the local account <see cref="User"/>, which .ci/run creates. Use as
/// <c>IClassFixture&lt;SshServerFixture&gt;</c>; a machine without sshd fails, it does not skip.
/// </summary>
public sealed class SshServerFixture : IDisposable
{
    public const string User = "ostermtest";
    public const string Password = "OsTerm-Test-2024";

    private readonly Process _sshd;
    private readonly string _authorizedKeys;

    public SshServerFixture()
    {
        Directory = System.IO.Directory.CreateTempSubdirectory("osterm-sshd-").FullName;
        _authorizedKeys = Path.Combine(Directory, "authorized_keys");
        File.WriteAllText(_authorizedKeys, "");
        if (!OperatingSystem.IsWindows())
        {
            // sshd reads the authorized keys as the test account, so the folder must be open to it.
            File.SetUnixFileMode(Directory, (UnixFileMode)0b111_101_101);
            File.SetUnixFileMode(_authorizedKeys, (UnixFileMode)0b110_100_100);
        }

        string hostKey = Path.Combine(Directory, "host_ed25519");
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", hostKey);
        string[] pub = File.ReadAllText(hostKey + ".pub").Split(' ');
        (HostKeyType, HostKeyBase64) = (pub[0], pub[1]);

        Port = Loopback.FreePort();
        string config = Path.Combine(Directory, "sshd_config");
        File.WriteAllLines(config,
        [
            $"ListenAddress {Host}:{Port}",
            $"HostKey {hostKey}",
            $"PidFile {Path.Combine(Directory, "sshd.pid")}",
            "UsePAM yes",
            "PasswordAuthentication yes",
            "PubkeyAuthentication yes",
            "KbdInteractiveAuthentication yes",
            $"AuthorizedKeysFile {_authorizedKeys}",
            "StrictModes no",
            "AllowTcpForwarding yes",
            "Subsystem sftp internal-sftp",
        ]);
        System.IO.Directory.CreateDirectory("/run/sshd");

        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", config])
        {
            RedirectStandardError = true,
        })!;
        _sshd.ErrorDataReceived += (_, e) => { if (e.Data is not null) { lock (Log) { Log.Add(e.Data); } } };
        _sshd.BeginErrorReadLine();
        WaitUntilListening();
    }

    public string Host => "127.0.0.1";

    public int Port { get; }

    /// <summary>The temp folder; tests may put their own files (keys) here.</summary>
    public string Directory { get; }

    /// <summary>As in the host key's .pub line, e.g. <c>ssh-ed25519</c>.</summary>
    public string HostKeyType { get; }

    public string HostKeyBase64 { get; }

    /// <summary>sshd's own log (-e), for failure messages.</summary>
    public List<string> Log { get; } = [];

    /// <summary>Lets the key of this OpenSSH public-key line log in as <see cref="User"/>.</summary>
    public void Authorize(string publicKeyLine) => File.AppendAllText(_authorizedKeys, publicKeyLine.Trim() + "\n");

    /// <summary>Makes a key with ssh-keygen in <see cref="Directory"/>; returns the private key's path (the public key is path + ".pub").</summary>
    public string CreateKey(string name, string type, string passphrase = "")
    {
        string path = Path.Combine(Directory, name);
        Run("ssh-keygen", "-q", "-t", type, "-N", passphrase, "-C", name, "-f", path);
        return path;
    }

    /// <summary>The ids of the session processes, one per logged-in connection: each is the child of the monitor the listener forked.</summary>
    public int[] SessionProcesses()
    {
        var parents = Run("ps", "-e", "-o", "pid=,ppid=").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray())
            .ToDictionary(ids => ids[0], ids => ids[1]);
        return [.. parents.Keys.Where(id => parents.GetValueOrDefault(parents[id]) == _sshd.Id)];
    }

    /// <summary>Runs a tool to its end and returns its output; a failing tool fails the test.</summary>
    public static string Run(string file, params string[] args)
    {
        using Process process = Process.Start(new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        string output = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{file} failed: {error}");
    }

    private void WaitUntilListening()
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(Host, Port);
                return;
            }
            catch (SocketException) when (clock.Elapsed < TimeSpan.FromSeconds(30) && !_sshd.HasExited)
            {
                Thread.Sleep(50);
            }
            catch (SocketException)
            {
                throw new InvalidOperationException("sshd did not start: " + string.Join('\n', Log));
            }
        }
    }

    public void Dispose()
    {
        // Only the listener this fixture started; its session children exit with their connections.
        if (!_sshd.HasExited)
        {
            _sshd.Kill();
            _sshd.WaitForExit();
        }

        _sshd.Dispose();
        System.IO.Directory.Delete(Directory, recursive: true);
    }
}

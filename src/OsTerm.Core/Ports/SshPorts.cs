using OsTerm.Core.Model;

namespace OsTerm.Core.Ports;

public interface ISshConnector
{
    /// <summary>Reports failures through the outcome rather than by throwing.</summary>
    Task<SshConnectOutcome> ConnectAsync(SshConnectRequest request, ISshInteraction interaction, CancellationToken cancellationToken);
}

/// <summary>What a connect asks of the user while it runs.</summary>
public interface ISshInteraction
{
    /// <summary>Synchronous: SSH.NET raises its host-key event synchronously.</summary>
    HostKeyVerdict VerifyHostKey(HostKeyInfo key);

    /// <summary>Null when the user cancelled.</summary>
    Task<IReadOnlyList<string>?> AnswerPromptsAsync(UserRequest.KeyboardInteractivePrompt request, CancellationToken cancellationToken);
}

public interface ISshSession : IAsyncDisposable
{
    IReadOnlyList<PortForwardFailure> FailedPortForwards { get; }

    /// <summary>Throws <see cref="RemoteOperationException"/>.</summary>
    Task<ITerminalConnection> OpenShellAsync(TerminalSize size, CancellationToken cancellationToken);
    Task<ISftpBrowser> OpenSftpAsync(CancellationToken cancellationToken);
}

/// <summary>Remote files over SFTP. Every failure is a <see cref="RemoteOperationException"/>.</summary>
public interface ISftpBrowser : IAsyncDisposable
{
    /// <summary>Where browsing starts when the shell reported no working directory.</summary>
    string HomeDirectory { get; }
    Task<IReadOnlyList<RemoteFile>> ListAsync(string directory, CancellationToken cancellationToken);
    Task DownloadAsync(string remotePath, Stream destination, CancellationToken cancellationToken);
    Task UploadAsync(Stream source, string remotePath, CancellationToken cancellationToken);
    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken);

    /// <summary>A file, or an empty folder.</summary>
    Task DeleteAsync(RemoteFile file, CancellationToken cancellationToken);
    Task RenameAsync(string path, string newPath, CancellationToken cancellationToken);
}

public interface ISshKeyParser
{
    KeyImportResult Parse(string? name, byte[] data, string? passphrase);
}

/*
 * Three exception types, each with a message and an optional inner exception, let callers catch
 * local shell, release feed and remote operation failures separately.
 */
namespace OsTerm.Core.Ports;

public sealed class LocalShellException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class ReleaseFeedException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class RemoteOperationException(string message, Exception? inner = null) : Exception(message, inner);

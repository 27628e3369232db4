/*
 * Handles remote paths as plain slash-separated strings and describes one remote directory entry,
 * whose mode bits PermissionString renders as an ls-style column.
 */
namespace OsTerm.Core.Model;

public static class RemotePath
{
    /// <summary>
    /// Trailing slashes are stripped first, so "/home/" and "/home" both give "/home/x", and the
    /// root "/" becomes "" and then "/x".
    /// </summary>
    public static string Join(string directory, string name) =>
        directory.TrimEnd('/') + "/" + name;

    public static string ParentOf(string path)
    {
        string trimmed = path.TrimEnd('/');
        int index = trimmed.LastIndexOf('/');
        // An index of 0 ("/a") or -1 ("a", or "/" trimmed to "") maps to root; "/a/b/" trims to
        // "/a/b", finds index 2 and gives "/a".
        return index <= 0 ? "/" : trimmed[..index];
    }

    /// <summary>True when the name cannot escape its directory nor refer to itself.</summary>
    public static bool IsValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        !name.Contains('/', StringComparison.Ordinal) &&
        name is not ("." or "..");

    /// <summary>Single-quotes a path so its spaces survive POSIX shell word-splitting.</summary>
    public static string ShellQuote(string path) =>
        "'" + path.Replace("'", @"'\''", StringComparison.Ordinal) + "'";
}

public sealed record RemoteFile
{
    public required string Name { get; init; }

    public required string Path { get; init; }

    public required bool IsDirectory { get; init; }

    public required bool IsSymlink { get; init; }

    public required long SizeBytes { get; init; }

    public required DateTimeOffset Modified { get; init; }

    public required int Permissions { get; init; }

    /// <summary>The permissions rendered in the conventional ls(1) style.</summary>
    public string PermissionString
    {
        get
        {
            var s = new System.Text.StringBuilder(10);
            // A symlink shows 'l' even when it also counts as a directory.
            s.Append(IsSymlink ? 'l' : IsDirectory ? 'd' : '-');
            foreach (int shift in new[] { 6, 3, 0 })
            {
                // Shifts 6, 3 and 0 pick the owner, group and other triplets, and bits above these
                // nine are ignored. For example, octal 754 is 111 101 100, which renders as
                // rwxr-xr--.
                int bits = (Permissions >> shift) & 0b111;
                s.Append((bits & 0b100) != 0 ? 'r' : '-');
                s.Append((bits & 0b010) != 0 ? 'w' : '-');
                s.Append((bits & 0b001) != 0 ? 'x' : '-');
            }
            return s.ToString();
        }
    }
}

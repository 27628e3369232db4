namespace OsTerm.Data;

/// <summary>
/// Writes a file so that a crash leaves either the old or the new content, never a torn mix,
/// and keeps the previous version as <c>.bak</c>.
/// </summary>
internal static class AtomicFile
{
    public static async Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
        {
            await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            // On disk before the swap, so the replace never points at unwritten data.
            stream.Flush(flushToDisk: true);
        }

        if (File.Exists(path))
        {
            File.Replace(temp, path, path + ".bak");
        }
        else
        {
            File.Move(temp, path);
        }
    }

    /// <summary>Drops the <c>.bak</c> that the last write kept.</summary>
    public static void DeleteBackup(string path) => File.Delete(path + ".bak");
}

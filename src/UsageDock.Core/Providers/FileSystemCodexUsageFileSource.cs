/*
 * Supplies log files from a home directory: JSONL files anywhere under sessions, then those
 * directly in archived_sessions, plus their last write times and the decoded tail of each file.
 * Enumeration swallows IO and access errors, so a missing or unreadable directory gives fewer
 * paths instead of failing, and cancellation is checked before each step. Reads are capped at the
 * last 2 MiB and use read-write sharing, so a log still being written can be read.
 */
namespace UsageDock.Core.Providers;

internal sealed class FileSystemCodexUsageFileSource : ICodexUsageFileSource
{
    /// <summary>
    /// Only the last 2 MiB (2,097,152 bytes) of a file are read, and earlier lines are ignored.
    /// </summary>
    private const int TailBytes = 2 * 1024 * 1024;
    private readonly string codexHome;

    public FileSystemCodexUsageFileSource(string codexHome)
    {
        this.codexHome = codexHome;
    }

    /// <summary>
    /// The iterator is lazy: sessions is searched recursively first, then archived_sessions at its
    /// top level only.
    /// </summary>
    public IEnumerable<string> EnumerateCandidates(CancellationToken cancellationToken)
    {
        foreach (var path in EnumerateDirectory(
            Path.Combine(codexHome, "sessions"),
            SearchOption.AllDirectories,
            cancellationToken))
        {
            yield return path;
        }

        foreach (var path in EnumerateDirectory(
            Path.Combine(codexHome, "archived_sessions"),
            SearchOption.TopDirectoryOnly,
            cancellationToken))
        {
            yield return path;
        }
    }

    /// <summary>
    /// Returns null for a path that is not an existing file, for example one deleted after
    /// enumeration.
    /// </summary>
    public DateTime? GetLastWriteTimeUtc(string path)
        => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;

    public async Task<string[]> ReadTailLinesAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            bufferSize: 16 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // count fits in an int because it is at most TailBytes, and an empty file returns no lines
        // without seeking.
        var count = (int)Math.Min(stream.Length, TailBytes);
        if (count == 0)
        {
            return [];
        }

        stream.Seek(-count, SeekOrigin.End);
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, cancellationToken);
        // A cut at the start of the tail may split a UTF-8 sequence, but that partial first line
        // is dropped below.
        var text = System.Text.Encoding.UTF8.GetString(buffer);
        // When the file is longer than the tail, the first line may be partial and is dropped. If
        // the tail has no newline at all, nothing is returned.
        if (stream.Length > count)
        {
            var firstLineEnd = text.IndexOf('\n');
            text = firstLineEnd >= 0 ? text[(firstLineEnd + 1)..] : string.Empty;
        }

        // Trimming strips the \r of CRLF endings, and blank lines are removed.
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Wraps the start and each advance of enumeration in try/catch, because a yield return cannot
    /// sit inside a try that has a catch.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectory(
        string directory,
        SearchOption searchOption,
        CancellationToken cancellationToken)
    {
        IEnumerator<string>? enumerator = null;
        try
        {
            if (Directory.Exists(directory))
            {
                enumerator = Directory.EnumerateFiles(directory, "*.jsonl", searchOption).GetEnumerator();
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        if (enumerator is null)
        {
            yield break;
        }

        using (enumerator)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                bool moved;
                try
                {
                    // An error partway through ends this directory, and the paths already yielded
                    // are kept.
                    moved = enumerator.MoveNext();
                }
                catch (IOException)
                {
                    moved = false;
                }
                catch (UnauthorizedAccessException)
                {
                    moved = false;
                }

                if (!moved)
                {
                    break;
                }

                yield return enumerator.Current;
            }
        }
    }
}

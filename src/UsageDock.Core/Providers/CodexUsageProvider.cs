/*
 * Builds a usage snapshot from local JSONL log files. The file source supplies the 64 files with
 * the latest write times. The tail lines of each file are parsed, and the token_count event with
 * the latest timestamp across all of them supplies the plan and the primary and secondary
 * rate-limit windows. Files that fail with IO or access errors are skipped, and so are lines that
 * lack the needed fields. When no event qualifies, a NotLoggedIn snapshot stamped with the current
 * time is returned.
 */
using System.Text.Json;
using UsageDock.Core.Models;

namespace UsageDock.Core.Providers;

public sealed class CodexUsageProvider : IUsageProvider
{
    /// <summary>
    /// Caps how many files SelectNewestCandidates keeps; files older than the kept set are never
    /// read.
    /// </summary>
    private const int MaxFiles = 64;
    private readonly TimeProvider timeProvider;
    private readonly ICodexUsageFileSource fileSource;

    /// <summary>
    /// Reads from the file system under the given home directory.
    /// </summary>
    public CodexUsageProvider(string codexHome, TimeProvider timeProvider)
        : this(timeProvider, new FileSystemCodexUsageFileSource(codexHome))
    {
    }

    public CodexUsageProvider(TimeProvider timeProvider, ICodexUsageFileSource fileSource)
    {
        this.timeProvider = timeProvider;
        this.fileSource = fileSource;
    }

    public string ProviderId => "codex";
    public string DisplayName => "Codex";

    public async Task<UsageSnapshot> GetUsageAsync(CancellationToken cancellationToken = default)
    {
        // Candidates come newest first by write time, but every one is still read, because the
        // event timestamp, not the file time, picks the winner.
        var candidates = SelectNewestCandidates(cancellationToken);
        ParsedEvent? newest = null;
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string[] lines;
            try
            {
                // Only IO and access errors skip a file; cancellation is not caught and
                // propagates.
                lines = await fileSource.ReadTailLinesAsync(candidate.Path, cancellationToken);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            // Lines are walked from last to first, and the strict > keeps the first event seen
            // among equal timestamps. On ties, the later line in a file and the earlier, newer
            // candidate file win.
            foreach (var line in lines.Reverse())
            {
                var parsed = Parse(line);
                if (parsed is not null && (newest is null || parsed.Timestamp > newest.Timestamp))
                {
                    newest = parsed;
                }
            }
        }

        // The snapshot time is the event's own timestamp, not the current time.
        return newest is null
            ? Missing()
            : new UsageSnapshot(
                ProviderId,
                DisplayName,
                newest.Plan,
                ProviderState.Ready,
                newest.Windows,
                newest.Timestamp,
                null);
    }

    /// <summary>
    /// Does a bounded top-N selection. The queue is a min-heap, so its head is always the oldest
    /// kept entry, and each new path either fills a free slot or replaces that head when strictly
    /// newer.
    /// </summary>
    private IReadOnlyList<CandidateFile> SelectNewestCandidates(CancellationToken cancellationToken)
    {
        var newest = new PriorityQueue<CandidateFile, (long Ticks, string Path)>();
        foreach (var path in fileSource.EnumerateCandidates(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            DateTime? lastWrite;
            try
            {
                lastWrite = fileSource.GetLastWriteTimeUtc(path);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            // A null time means the source has no time for the path, so the path is skipped.
            if (lastWrite is null)
            {
                continue;
            }

            var candidate = new CandidateFile(path, lastWrite.Value);
            // Pairing the ticks with the path orders equal times by path. For example, with a full
            // queue whose oldest entry is (100, "b"), (100, "c") replaces it and (100, "a") does
            // not.
            var priority = (lastWrite.Value.Ticks, path);
            if (newest.Count < MaxFiles)
            {
                newest.Enqueue(candidate, priority);
            }
            else if (newest.TryPeek(out var _, out var oldest) && priority.CompareTo(oldest) > 0)
            {
                newest.Dequeue();
                newest.Enqueue(candidate, priority);
            }
        }

        // UnorderedItems is in heap order, so the result is re-sorted newest first, with ties
        // ordered by path descending, ordinal.
        return newest.UnorderedItems
            .Select(item => item.Element)
            .OrderByDescending(item => item.LastWriteTimeUtc)
            .ThenByDescending(item => item.Path, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Yields an event only for a line with a parseable timestamp, payload.type equal to
    /// token_count, an object rate_limits and at least one usable window. Lines missing any of
    /// these give null.
    /// </summary>
    private static ParsedEvent? Parse(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (!root.TryGetProperty("timestamp", out var ts) ||
                !DateTimeOffset.TryParse(ts.GetString(), out var timestamp) ||
                !root.TryGetProperty("payload", out var payload) ||
                !payload.TryGetProperty("type", out var type) || type.GetString() != "token_count" ||
                !payload.TryGetProperty("rate_limits", out var rateLimits) ||
                rateLimits.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var windows = new List<UsageWindow>();
            AddWindow(rateLimits, "primary", windows);
            AddWindow(rateLimits, "secondary", windows);
            // A token_count event without either window counts as no event, so an older event that
            // has windows can still win.
            if (windows.Count == 0)
            {
                return null;
            }

            // The plan is optional; a missing or non-string plan_type gives null instead of
            // rejecting the event.
            var plan = rateLimits.TryGetProperty("plan_type", out var planElement) && planElement.ValueKind == JsonValueKind.String
                ? planElement.GetString()
                : null;
            return new ParsedEvent(timestamp, plan, windows);
        }
        catch (JsonException)
        {
            // 不完整的最后一行会自然被忽略。
            return null;
        }
    }

    /// <summary>
    /// Adds a window only when key names an object with a numeric used_percent; window_minutes and
    /// resets_at are optional.
    /// </summary>
    private static void AddWindow(JsonElement rateLimits, string key, List<UsageWindow> windows)
    {
        if (!rateLimits.TryGetProperty(key, out var item) ||
            item.ValueKind != JsonValueKind.Object ||
            !item.TryGetProperty("used_percent", out var used) ||
            used.ValueKind != JsonValueKind.Number ||
            !used.TryGetDouble(out var usedPercent))
        {
            return;
        }

        // Missing or non-int minutes become 0, which makes the label fall back to the key.
        var minutes = item.TryGetProperty("window_minutes", out var m) && m.TryGetInt32(out var mv) ? mv : 0;
        DateTimeOffset? resetsAt;
        if (item.TryGetProperty("resets_at", out var reset) && reset.TryGetInt64(out var seconds))
        {
            // resets_at is read as Unix seconds, so 3600 becomes one hour after the Unix epoch.
            resetsAt = DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        else
        {
            resetsAt = null;
        }

        // 300 and 10080 minutes (five hours and one week) get fixed labels, and any other positive
        // value gets a minutes label, e.g. 60 gives "60" plus the suffix. Zero or negative values
        // use the raw key.
        var label = minutes switch
        {
            300 => "5 小时",
            10080 => "每周",
            > 0 => $"{minutes} 分钟",
            _ => key
        };
        windows.Add(UsageWindow.Create(key, label, usedPercent, resetsAt));
    }

    /// <summary>
    /// Used when no qualifying event was found; its time comes from the injected TimeProvider.
    /// </summary>
    private UsageSnapshot Missing() => new(
        ProviderId,
        DisplayName,
        null,
        ProviderState.NotLoggedIn,
        Array.Empty<UsageWindow>(),
        timeProvider.GetUtcNow(),
        "未找到登录用量记录");

    /// <summary>
    /// Pairs a path with the write time used to rank and sort it.
    /// </summary>
    private sealed record CandidateFile(string Path, DateTime LastWriteTimeUtc);

    /// <summary>
    /// Holds the parsed fields of one token_count line.
    /// </summary>
    private sealed record ParsedEvent(
        DateTimeOffset Timestamp,
        string? Plan,
        IReadOnlyList<UsageWindow> Windows);
}

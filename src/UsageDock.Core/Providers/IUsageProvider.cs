/*
 * Declares the contract for a provider that produces a usage snapshot, and a read-only filesystem
 * boundary for listing, timestamping and tail-reading local Codex usage files.
 */
using UsageDock.Core.Models;

namespace UsageDock.Core.Providers;

public interface IUsageProvider
{
    string ProviderId { get; }
    string DisplayName { get; }
    Task<UsageSnapshot> GetUsageAsync(CancellationToken cancellationToken = default);
}

/// <summary>Read-only access to local Codex usage files (filesystem boundary).</summary>
public interface ICodexUsageFileSource
{
    IEnumerable<string> EnumerateCandidates(CancellationToken cancellationToken);
    DateTime? GetLastWriteTimeUtc(string path);
    Task<string[]> ReadTailLinesAsync(string path, CancellationToken cancellationToken);
}

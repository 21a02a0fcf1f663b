/*
 * Queries all usage providers in parallel and gathers their snapshots into one dashboard snapshot.
 * Overlapping refresh calls share a single in-flight task. Each provider query runs under its own
 * timeout and turns exceptions into failure snapshots. Ready results older than 30 minutes are
 * relabeled Stale.
 */
using UsageDock.Core.Models;
using UsageDock.Core.Providers;

namespace UsageDock.Core.Services;

public sealed class UsageRefreshService
{
    private readonly IReadOnlyList<IUsageProvider> providers;
    private readonly TimeProvider timeProvider;
    private readonly object sync = new();
    private readonly TimeSpan timeout;
    private Task<DashboardSnapshot>? inFlight;

    public UsageRefreshService(
        IReadOnlyList<IUsageProvider> providers,
        TimeProvider timeProvider,
        TimeSpan? providerTimeout = null)
    {
        this.providers = providers;
        this.timeProvider = timeProvider;
        timeout = providerTimeout ?? TimeSpan.FromSeconds(10);
    }

    public Task<DashboardSnapshot> RefreshAsync()
    {
        lock (sync)
        {
            // While a refresh is still running, callers get its task instead of starting another;
            // once it completes, the next call starts a fresh run.
            if (inFlight is { IsCompleted: false }) return inFlight;
            inFlight = RunRefreshAsync();
            return inFlight;
        }
    }

    private async Task<DashboardSnapshot> RunRefreshAsync()
    {
        var tasks = providers.Select(QueryProviderAsync).ToArray();
        var results = await Task.WhenAll(tasks);
        var now = timeProvider.GetUtcNow();
        // Only Ready snapshots whose UpdatedAt is more than 30 minutes before now are downgraded;
        // other states pass through unchanged.
        var marked = results.Select(snapshot =>
            snapshot.State == ProviderState.Ready && now - snapshot.UpdatedAt > TimeSpan.FromMinutes(30)
                ? snapshot with { State = ProviderState.Stale, Message = "数据超过 30 分钟，可能已过期" }
                : snapshot).ToArray();
        return new DashboardSnapshot(marked, now);
    }

    private async Task<UsageSnapshot> QueryProviderAsync(IUsageProvider provider)
    {
        try
        {
            // Per-provider timeout, 10 seconds by default; when it fires, the cancellation
            // surfaces as OperationCanceledException and is reported as Offline.
            using var cancellation = new CancellationTokenSource(timeout);
            return await provider.GetUsageAsync(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return Failure(provider, ProviderState.Offline, "读取用量超时");
        }
        catch
        {
            // Any other exception becomes an Error snapshot, so one failing provider does not
            // fault the Task.WhenAll for the rest.
            return Failure(provider, ProviderState.Error, "读取用量时发生错误");
        }
    }

    private UsageSnapshot Failure(IUsageProvider provider, ProviderState state, string message) =>
        new(provider.ProviderId, provider.DisplayName, null, state, [], timeProvider.GetUtcNow(), message);
}

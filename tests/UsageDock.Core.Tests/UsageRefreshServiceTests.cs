using UsageDock.Core.Models;
using UsageDock.Core.Providers;
using UsageDock.Core.Services;

namespace UsageDock.Core.Tests;

public sealed class UsageRefreshServiceTests : TempFolderTest
{
    private sealed class TestProvider(string id, Func<CancellationToken, Task<UsageSnapshot>> answer) : IUsageProvider
    {
        public string ProviderId => id;
        public string DisplayName => id;
        public Task<UsageSnapshot> GetUsageAsync(CancellationToken cancellationToken = default) => answer(cancellationToken);
    }

    private static readonly TestProvider Silent = new("silent", async token =>
    {
        await Task.Delay(Timeout.Infinite, token);
        throw new InvalidOperationException();
    });

    private CodexUsageProvider Codex(TimeSpan age)
    {
        Write("sessions/2026/12/10/rollout.jsonl",
            $$"""{"timestamp":"{{(Now - age):O}}","type":"event_msg","payload":{"type":"token_count","rate_limits":{"primary":{"used_percent":5,"window_minutes":300} } } }""");
        return new CodexUsageProvider(Root, new FixedClock(Now));
    }

    [Fact]
    public async Task EveryProviderComesBackWithinTheTimeout()
    {
        var throwing = new TestProvider("throwing", _ => throw new InvalidOperationException("boom"));
        var service = new UsageRefreshService([Codex(TimeSpan.FromMinutes(1)), Silent, throwing],
            new FixedClock(Now), TimeSpan.FromMilliseconds(200));

        var dashboard = await service.RefreshAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(
            [("codex", ProviderState.Ready), ("silent", ProviderState.Offline), ("throwing", ProviderState.Error)],
            dashboard.Providers.Select(p => (p.ProviderId, p.State)));
        Assert.Equal(Now, dashboard.RefreshedAt);
    }

    [Fact]
    public async Task ReadyDataOlderThanThirtyMinutesIsStale()
    {
        var service = new UsageRefreshService([Codex(TimeSpan.FromMinutes(31))], new FixedClock(Now));

        var dashboard = await service.RefreshAsync();

        Assert.Equal(ProviderState.Stale, Assert.Single(dashboard.Providers).State);
    }

    [Fact]
    public async Task RefreshWhileRunningReturnsTheSameTask()
    {
        var service = new UsageRefreshService([Silent], new FixedClock(Now), TimeSpan.FromMilliseconds(200));

        var first = service.RefreshAsync();

        Assert.Same(first, service.RefreshAsync());
        await first;
        Assert.NotSame(first, service.RefreshAsync());
    }
}

using UsageDock.Core.Models;
using UsageDock.Core.Providers;

namespace UsageDock.Core.Tests;

public sealed class CodexUsageProviderTests : TempFolderTest
{
    private static string Event(string timestamp, double primary, double secondary) =>
        $$"""{"timestamp":"{{timestamp}}","type":"event_msg","payload":{"type":"token_count","rate_limits":{"primary":{"used_percent":{{primary}},"window_minutes":300,"resets_at":1765386000},"secondary":{"used_percent":{{secondary}},"window_minutes":10080,"resets_at":1765670400},"plan_type":"plus"} } }""";

    [Fact]
    public async Task NewestEventAcrossTheLogsWins()
    {
        // The newest event sits in the file written first, followed by an incomplete line.
        var archived = Write("archived_sessions/old.jsonl",
            Event("2026-12-10T11:50:00Z", 30, 60) + "\n" + """{"timestamp":"2026-12-10T11:59:00Z","type":"event_msg","pay""");
        File.SetLastWriteTimeUtc(archived, new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc));
        Write("sessions/2026/12/01/rollout.jsonl",
            Event("2026-12-10T11:40:00Z", 10, 20) + "\n" + """{"timestamp":"2026-12-10T11:45:00Z","type":"event_msg","payload":{"type":"agent_message"}}""");

        var snapshot = await new CodexUsageProvider(Root, new FixedClock(Now)).GetUsageAsync();

        Assert.Equal(ProviderState.Ready, snapshot.State);
        Assert.Equal("plus", snapshot.Plan);
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 11, 50, 0, TimeSpan.Zero), snapshot.UpdatedAt);
        Assert.Equal(
            [
                new UsageWindow("primary", "5 小时", 30, DateTimeOffset.FromUnixTimeSeconds(1765386000)),
                new UsageWindow("secondary", "每周", 60, DateTimeOffset.FromUnixTimeSeconds(1765670400))
            ],
            snapshot.Windows);
    }

    [Fact]
    public async Task EmptyHomeIsNotLoggedIn()
    {
        var snapshot = await new CodexUsageProvider(Root, new FixedClock(Now)).GetUsageAsync();

        Assert.Equal(ProviderState.NotLoggedIn, snapshot.State);
    }
}

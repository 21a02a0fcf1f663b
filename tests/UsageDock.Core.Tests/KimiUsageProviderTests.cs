using UsageDock.Core.Auth;
using UsageDock.Core.Models;
using UsageDock.Core.Providers;

namespace UsageDock.Core.Tests;

public sealed class KimiUsageProviderTests : TempFolderTest
{
    private Task<UsageSnapshot> Query(string body)
    {
        Write("kimi-code.json",
            $$"""{"access_token":"kimi-token","refresh_token":"r","expires_at":{{(Now + TimeSpan.FromHours(1)).ToUnixTimeSeconds()}}}""");
        var store = new OAuthCredentialStore(Path.Combine(Root, "kimi-code.json"), null,
            "access_token", "refresh_token", "expires_at", ExpiryUnit.Seconds);
        var handler = new FakeHandler(request => request.Headers.Authorization?.ToString() == "Bearer kimi-token"
            ? Json(body)
            : new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized));
        return new KimiUsageProvider(new HttpClient(handler), store, new FixedClock(Now)).GetUsageAsync();
    }

    [Fact]
    public async Task ReadsWeeklyRollingAndBoosterWindows()
    {
        var snapshot = await Query("""
            {"user":{"membership":{"level":"LEVEL_PRO"}},
             "usage":{"limit":"200","used":"50","resetTime":"2026-12-14T00:00:00Z"},
             "limits":[{"window":{"duration":300,"timeUnit":"TIME_UNIT_MINUTE"},"detail":{"limit":"100","used":"90","resetTime":"2026-12-10T15:00:00Z"}}],
             "boosterWallet":{"status":"STATUS_ENABLED","monthlyChargeLimit":{"priceInCents":"1000"},"monthlyUsed":{"priceInCents":"100"}}}
            """);

        Assert.Equal(ProviderState.Ready, snapshot.State);
        Assert.Equal("专业版", snapshot.Plan);
        Assert.Equal(
            [
                new UsageWindow("weekly", "每周", 25, new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero)),
                new UsageWindow("rolling-300", "5 小时", 90, new DateTimeOffset(2026, 12, 10, 15, 0, 0, TimeSpan.Zero)),
                new UsageWindow("booster", "加油包月额度", 10, null)
            ],
            snapshot.Windows);
    }

    [Fact]
    public async Task DisabledBoosterIsLeftOutAndUnknownLevelKeepsItsName()
    {
        var snapshot = await Query("""
            {"user":{"membership":{"level":"LEVEL_X"}},
             "usage":{"limit":100,"used":10},
             "boosterWallet":{"status":"STATUS_DISABLED","monthlyChargeLimit":{"priceInCents":"1000"},"monthlyUsed":{"priceInCents":"100"}}}
            """);

        Assert.Equal("X", snapshot.Plan);
        Assert.Equal([new UsageWindow("weekly", "每周", 10, null)], snapshot.Windows);
    }
}

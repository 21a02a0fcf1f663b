using System.Net;
using UsageDock.Core.Auth;
using UsageDock.Core.Models;
using UsageDock.Core.Providers;

namespace UsageDock.Core.Tests;

public sealed class ClaudeUsageProviderTests : TempFolderTest
{
    private const string Body = """
        {"five_hour":{"utilization":42.5,"resets_at":"2026-12-10T15:00:00+00:00"},
         "seven_day":{"utilization":88,"resets_at":"2026-12-14T00:00:00+00:00"},
         "seven_day_opus":null}
        """;

    private (ClaudeUsageProvider Provider, FakeHandler Handler) Create(Func<HttpRequestMessage, HttpResponseMessage> respond)
    {
        var handler = new FakeHandler(respond);
        var store = new OAuthCredentialStore(Path.Combine(Root, ".credentials.json"), "claudeAiOauth",
            "accessToken", "refreshToken", "expiresAt", ExpiryUnit.Milliseconds);
        return (new ClaudeUsageProvider(new HttpClient(handler), store, new FixedClock(Now)), handler);
    }

    private void WriteCredentials(TimeSpan validFor) => Write(".credentials.json",
        $$"""{"claudeAiOauth":{"accessToken":"claude-token","refreshToken":"r","expiresAt":{{(Now + validFor).ToUnixTimeMilliseconds()}},"subscriptionType":"max"} }""");

    [Fact]
    public async Task ReadsUsageWithTheOAuthToken()
    {
        WriteCredentials(TimeSpan.FromHours(1));
        var (provider, _) = Create(request =>
            request.Headers.Authorization?.ToString() == "Bearer claude-token" &&
            request.Headers.TryGetValues("anthropic-beta", out var beta) && beta.Single() == "oauth-2025-04-20"
                ? Json(Body)
                : new HttpResponseMessage(HttpStatusCode.Unauthorized));

        var snapshot = await provider.GetUsageAsync();

        Assert.Equal(ProviderState.Ready, snapshot.State);
        Assert.Equal("max", snapshot.Plan);
        Assert.Equal(
            [
                new UsageWindow("five_hour", "5 小时", 42.5, new DateTimeOffset(2026, 12, 10, 15, 0, 0, TimeSpan.Zero)),
                new UsageWindow("seven_day", "每周", 88, new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero))
            ],
            snapshot.Windows);
    }

    [Fact]
    public async Task ErrorPathsMapToStates()
    {
        var (missing, _) = Create(_ => Json(Body));
        Assert.Equal(ProviderState.NotLoggedIn, (await missing.GetUsageAsync()).State);

        WriteCredentials(TimeSpan.FromSeconds(30));
        var (expiring, handler) = Create(_ => Json(Body));
        Assert.Equal(ProviderState.NotLoggedIn, (await expiring.GetUsageAsync()).State);
        Assert.Equal(0, handler.Calls);

        WriteCredentials(TimeSpan.FromHours(1));
        var cases = new (Func<HttpRequestMessage, HttpResponseMessage> Respond, ProviderState Expected)[]
        {
            (_ => new HttpResponseMessage(HttpStatusCode.Unauthorized), ProviderState.NotLoggedIn),
            (_ => new HttpResponseMessage(HttpStatusCode.InternalServerError), ProviderState.Error),
            (_ => throw new HttpRequestException("down"), ProviderState.Offline)
        };
        foreach (var (respond, expected) in cases)
        {
            Assert.Equal(expected, (await Create(respond).Provider.GetUsageAsync()).State);
        }
    }
}

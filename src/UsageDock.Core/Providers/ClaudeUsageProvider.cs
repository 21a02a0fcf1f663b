/*
 * Fetches the account's usage for the dock: it reads stored OAuth tokens, sends an authenticated
 * GET to the usage endpoint, and parses the known rate-limit windows from the JSON body into a
 * Ready snapshot with the subscription plan. Failures become snapshots with a state and a
 * user-facing message rather than exceptions. These cover missing or expiring tokens, HTTP errors,
 * network failures, timeouts and bad JSON.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using UsageDock.Core.Auth;
using UsageDock.Core.Models;

namespace UsageDock.Core.Providers;

public sealed class ClaudeUsageProvider : IUsageProvider
{
    private static readonly Uri UsageUri = new("https://api.anthropic.com/api/oauth/usage");
    private readonly HttpClient http;
    private readonly OAuthCredentialStore credentials;
    private readonly TimeProvider timeProvider;

    public ClaudeUsageProvider(HttpClient http, OAuthCredentialStore credentials, TimeProvider timeProvider)
    {
        this.http = http;
        this.credentials = credentials;
        this.timeProvider = timeProvider;
    }

    public string ProviderId => "claude";
    public string DisplayName => "Claude";

    public async Task<UsageSnapshot> GetUsageAsync(CancellationToken cancellationToken = default)
    {
        // The catch clauses below turn network failures and HttpClient timeouts into Offline and
        // malformed JSON into Error; a cancellation requested through the caller's token is not
        // caught and propagates.
        try
        {
            var tokens = await credentials.ReadAsync(cancellationToken);
            if (tokens is null) return Status(ProviderState.NotLoggedIn, "尚未登录 Claude");
            // Tokens expiring within the next 60 seconds count as expired, so one with ExpiresAt
            // 30 s from now returns NotLoggedIn without any request being sent.
            if (tokens.ExpiresAt <= timeProvider.GetUtcNow().AddSeconds(60))
                return Status(ProviderState.NotLoggedIn, "Claude 登录已过期，请重新打开 Claude Code 或重新登录");

            using var request = new HttpRequestMessage(HttpMethod.Get, UsageUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            request.Headers.TryAddWithoutValidation("anthropic-beta", "oauth-2025-04-20");
            using var response = await http.SendAsync(request, cancellationToken);
            // 401 and 403 mean the token was rejected and map to NotLoggedIn; any other
            // non-success code, such as 500, becomes Error with the numeric code in the message.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return Status(ProviderState.NotLoggedIn, "Claude 登录已过期");
            if (!response.IsSuccessStatusCode)
                return Status(ProviderState.Error, $"Claude 服务返回 {(int)response.StatusCode}");

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var windows = ParseWindows(document.RootElement);
            // A body containing none of the four known windows is treated as an unrecognized
            // format, not as zero usage.
            if (windows.Count == 0) return Status(ProviderState.Error, "Claude 未返回可识别的用量");
            // The plan comes from the credential store rather than the usage response, and is read
            // only after a successful parse.
            var plan = await credentials.ReadStringPropertyAsync("subscriptionType", cancellationToken);
            return new UsageSnapshot(ProviderId, DisplayName, plan, ProviderState.Ready,
                windows, timeProvider.GetUtcNow(), null);
        }
        catch (HttpRequestException) { return Status(ProviderState.Offline, "网络暂时不可用"); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        { return Status(ProviderState.Offline, "连接 Claude 超时"); }
        catch (JsonException) { return Status(ProviderState.Error, "Claude 用量格式暂时无法识别"); }
    }

    private static IReadOnlyList<UsageWindow> ParseWindows(JsonElement root)
    {
        var result = new List<UsageWindow>();
        Add(root, "five_hour", "5 小时", result);
        Add(root, "seven_day", "每周", result);
        Add(root, "seven_day_opus", "Opus 每周", result);
        Add(root, "seven_day_sonnet", "Sonnet 每周", result);
        return result;
    }

    private static void Add(JsonElement root, string key, string label, List<UsageWindow> windows)
    {
        // A window is skipped when its key is missing or null, or when utilization is absent or
        // not a number.
        if (!root.TryGetProperty(key, out var element)
            || element.ValueKind == JsonValueKind.Null
            || !element.TryGetProperty("utilization", out var utilization)
            || !utilization.TryGetDouble(out var percent)) return;
        // resets_at is optional; when it is missing or fails to parse, the window keeps a null
        // reset time.
        DateTimeOffset? resetAt = element.TryGetProperty("resets_at", out var reset)
            && DateTimeOffset.TryParse(reset.GetString(), out var parsed) ? parsed : null;
        windows.Add(UsageWindow.Create(key, label, percent, resetAt));
    }
    /// <summary>
    /// Non-Ready snapshot with no plan and no windows, stamped with the current time.
    /// </summary>
    private UsageSnapshot Status(ProviderState state, string message) =>
        new(ProviderId, DisplayName, null, state, [], timeProvider.GetUtcNow(), message);
}

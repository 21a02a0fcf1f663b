/*
 * Fetches usage from a remote HTTP endpoint with a stored OAuth bearer token and turns the JSON
 * reply into a snapshot. Missing tokens, or tokens that expire within 60 seconds, give NotLoggedIn
 * without a request. Windows come from the overall usage, each rolling limit and an enabled
 * booster wallet, and the membership level becomes the plan label. HTTP 401/403, other failed
 * statuses, network errors, timeouts and malformed JSON become status snapshots with a message,
 * while the caller's own cancellation propagates.
 */
using System.Net.Http.Headers;
using System.Globalization;
using System.Text.Json;
using UsageDock.Core.Auth;
using UsageDock.Core.Models;

namespace UsageDock.Core.Providers;

public sealed class KimiUsageProvider : IUsageProvider
{
    /// <summary>
    /// Fixed endpoint queried with GET.
    /// </summary>
    private static readonly Uri UsageUri = new("https://api.kimi.com/coding/v1/usages");
    private readonly HttpClient http;
    private readonly OAuthCredentialStore credentials;
    private readonly TimeProvider timeProvider;

    public KimiUsageProvider(HttpClient http, OAuthCredentialStore credentials, TimeProvider timeProvider)
    {
        this.http = http;
        this.credentials = credentials;
        this.timeProvider = timeProvider;
    }

    public string ProviderId => "kimi";
    public string DisplayName => "Kimi";

    public async Task<UsageSnapshot> GetUsageAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var tokens = await credentials.ReadAsync(cancellationToken);
            if (tokens is null)
            {
                return Status(ProviderState.NotLoggedIn, "尚未登录 Kimi");
            }

            // The 60-second margin treats a token that would expire during the call as already
            // expired; one expiring 30 s from now is rejected. No refresh is attempted.
            if (tokens.ExpiresAt <= timeProvider.GetUtcNow().AddSeconds(60))
            {
                return Status(ProviderState.NotLoggedIn, "Kimi 登录已过期，请重新打开 Kimi Code 或重新登录");
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, UsageUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            using var response = await http.SendAsync(request, cancellationToken);
            // 401 and 403 are treated as a lost login rather than a service error.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                return Status(ProviderState.NotLoggedIn, "Kimi 登录已过期");
            }

            if (!response.IsSuccessStatusCode)
            {
                // Other failed statuses report the numeric code, e.g. 503.
                return Status(ProviderState.Error, $"Kimi 服务返回 {(int)response.StatusCode}");
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var windows = ParseWindows(document.RootElement);
            // A reply with no recognizable window is reported as Error, not as an empty Ready
            // snapshot.
            if (windows.Count == 0)
            {
                return Status(ProviderState.Error, "Kimi 未返回可识别的用量");
            }

            return new UsageSnapshot(
                ProviderId,
                DisplayName,
                ParsePlan(document.RootElement),
                ProviderState.Ready,
                windows,
                timeProvider.GetUtcNow(),
                null);
        }
        catch (HttpRequestException)
        {
            return Status(ProviderState.Offline, "网络暂时不可用");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Status(ProviderState.Offline, "连接 Kimi 超时");
        }
        catch (JsonException)
        {
            return Status(ProviderState.Error, "Kimi 用量格式暂时无法识别");
        }
    }

    /// <summary>
    /// Windows follow a fixed order: overall usage under the key weekly, then one rolling window
    /// per limits entry, then the booster.
    /// </summary>
    private static IReadOnlyList<UsageWindow> ParseWindows(JsonElement root)
    {
        var windows = new List<UsageWindow>();
        if (root.TryGetProperty("usage", out var overall))
        {
            AddDetail("weekly", "每周", overall, windows);
        }

        if (root.TryGetProperty("limits", out var limits) && limits.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in limits.EnumerateArray())
            {
                if (!item.TryGetProperty("detail", out var detail))
                {
                    continue;
                }

                // Minutes come from window.duration. Without it the key becomes rolling-0 with the
                // generic label, so several such entries share one key.
                var minutes = item.TryGetProperty("window", out var window) &&
                    window.TryGetProperty("duration", out var duration) &&
                    duration.TryGetInt32(out var value)
                        ? value
                        : 0;
                // A duration of 300 gives the five-hour label, and 60 gives a minutes label.
                var label = minutes == 300 ? "5 小时" : minutes > 0 ? $"{minutes} 分钟" : "滚动额度";
                AddDetail($"rolling-{minutes}", label, detail, windows);
            }
        }

        // The booster percent is monthly used over monthly limit in cents, so 250 of 1000 gives
        // 25. A zero limit skips the booster and avoids a division by zero.
        if (root.TryGetProperty("boosterWallet", out var booster) &&
            booster.TryGetProperty("status", out var status) &&
            status.GetString() == "STATUS_ENABLED" &&
            booster.TryGetProperty("monthlyChargeLimit", out var monthlyLimit) &&
            booster.TryGetProperty("monthlyUsed", out var monthlyUsed) &&
            TryNumber(monthlyLimit, "priceInCents", out var limitPrice) &&
            TryNumber(monthlyUsed, "priceInCents", out var usedPrice) &&
            limitPrice > 0d)
        {
            windows.Add(UsageWindow.Create("booster", "加油包月额度", usedPrice / limitPrice * 100, null));
        }

        return windows;
    }

    private static void AddDetail(
        string key,
        string label,
        JsonElement detail,
        List<UsageWindow> windows)
    {
        // A window needs a positive limit and a used value, and its percent is used / limit * 100;
        // used 30 of limit 200 gives 15.
        if (!TryNumber(detail, "limit", out var limit) ||
            limit <= 0 ||
            !TryNumber(detail, "used", out var used))
        {
            return;
        }

        // resetTime is an optional date string, and a value that does not parse leaves the reset
        // unknown.
        DateTimeOffset? resetsAt = detail.TryGetProperty("resetTime", out var reset) &&
            DateTimeOffset.TryParse(reset.GetString(), out var parsed)
                ? parsed
                : null;
        windows.Add(UsageWindow.Create(key, label, used / limit * 100, resetsAt));
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings such as "12.5". Strings are parsed with the
    /// invariant culture, so the machine's locale does not change the result.
    /// </summary>
    private static bool TryNumber(JsonElement parent, string property, out double value)
    {
        value = 0;
        if (!parent.TryGetProperty(property, out var element))
        {
            return false;
        }

        return element.ValueKind == JsonValueKind.Number
            ? element.TryGetDouble(out value)
            : double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static string? ParsePlan(JsonElement root)
    {
        if (!root.TryGetProperty("user", out var user) ||
            !user.TryGetProperty("membership", out var membership) ||
            !membership.TryGetProperty("level", out var level))
        {
            return null;
        }

        // Known levels map to fixed labels; any other string loses its LEVEL_ prefix, so
        // LEVEL_TEAM becomes TEAM.
        return level.GetString() switch
        {
            "LEVEL_ADVANCED" => "高级版",
            "LEVEL_PRO" => "专业版",
            "LEVEL_FREE" => "免费版",
            var value when value is not null => value.Replace("LEVEL_", string.Empty, StringComparison.Ordinal),
            _ => null
        };
    }

    /// <summary>
    /// Status snapshots carry no plan or windows, and the message explains the state.
    /// </summary>
    private UsageSnapshot Status(ProviderState state, string message) => new(
        ProviderId,
        DisplayName,
        null,
        state,
        Array.Empty<UsageWindow>(),
        timeProvider.GetUtcNow(),
        message);
}

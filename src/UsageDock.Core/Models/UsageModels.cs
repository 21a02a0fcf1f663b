/*
 * A snapshot reports one provider's state and its usage windows, each holding a used percentage
 * with an optional reset time.
 */
namespace UsageDock.Core.Models;

public enum ProviderState
{
    Ready,
    Stale,
    Offline,
    NotLoggedIn,
    Error
}

public sealed record UsageWindow(
    string Key,
    string Label,
    double UsedPercent,
    DateTimeOffset? ResetsAt)
{
    /// <summary>
    /// Clamps to 0..100, so 130 is stored as 100; the positional constructor skips this clamp.
    /// </summary>
    public static UsageWindow Create(string key, string label, double usedPercent, DateTimeOffset? resetsAt)
        => new(key, label, Math.Clamp(usedPercent, 0, 100), resetsAt);

    public double RemainingPercent => 100 - UsedPercent;

    /// <summary>
    /// For example, 90 used leaves 10 remaining, which counts as urgent.
    /// </summary>
    public bool IsUrgent => RemainingPercent < 15;
}

public sealed record UsageSnapshot(
    string ProviderId,
    string DisplayName,
    string? Plan,
    ProviderState State,
    IReadOnlyList<UsageWindow> Windows,
    DateTimeOffset UpdatedAt,
    string? Message = null);

/*
 * Pairs the per-provider usage snapshots with the time the refresh completed.
 */
using UsageDock.Core.Models;

namespace UsageDock.Core.Services;

public sealed record DashboardSnapshot(
    IReadOnlyList<UsageSnapshot> Providers,
    DateTimeOffset RefreshedAt);

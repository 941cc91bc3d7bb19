namespace WELVOLIA.Api;

/// <summary>
/// Aggregated result of a dispatch run (pipeline or ad-hoc send).
/// </summary>
public sealed record RunSummary(
    int Created,
    int Sent,
    int Simulated,
    int Skipped,
    int Failed);

namespace BrareVel.Watch.Services;

/// <summary>
/// The jobs one tracking source reported in a poll. IsDegraded says the source could not be read,
/// and StatusMessage tells why; Jobs is then empty rather than the last known list.
/// </summary>
public sealed record JobTrackingSnapshot(
    IReadOnlyList<JobSummaryEntry> Jobs,
    bool IsDegraded,
    string StatusMessage);

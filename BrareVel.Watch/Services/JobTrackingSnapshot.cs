namespace BrareVel.Watch.Services;

/// <summary>
/// The jobs one tracking source reported in a poll. IsDegraded says the source could not be read,
/// and StatusMessage tells why; Jobs is then empty rather than the last known list.
/// </summary>
public sealed record JobTrackingSnapshot(
    IReadOnlyList<JobSummaryEntry> Jobs,
    bool IsDegraded,
    string StatusMessage)
{
    /// <summary>
    /// Jobs compare entry by entry (a list alone compares by reference), so the sources raise a
    /// snapshot, and the maintenance message it carries, once per change rather than every poll.
    /// </summary>
    public bool Equals(JobTrackingSnapshot? other) =>
        other is not null
        && IsDegraded == other.IsDegraded
        && StatusMessage == other.StatusMessage
        && Jobs.SequenceEqual(other.Jobs);

    public override int GetHashCode() => HashCode.Combine(IsDegraded, StatusMessage, Jobs.Count);
}

/*
 * Source of job-tracking updates, released asynchronously: subscribers get agent API status, job
 * snapshots and live profile lists through events.
 */
using BrareVel.Application.DTOs;

namespace BrareVel.Watch.Services;

public interface IJobTrackingSource : IAsyncDisposable
{
    event Action<AgentApiStatus>? StatusChanged;
    event Action<JobTrackingSnapshot>? SnapshotChanged;
    event Action<IReadOnlyList<AgentProfileLiveStateDto>>? ProfilesChanged;
    void Start();
}

/*
 * Immutable result of a profile-state query: reachability, source, retrieval time, profiles,
 * message.
 */
using BrareVel.Application.DTOs;

namespace BrareVel.Watch.ViewModels;

public sealed record ProfileOperationsSnapshot(
    bool IsReachable,
    string ProviderSource,
    DateTime RetrievedAtUtc,
    IReadOnlyList<AgentProfileLiveStateDto> Profiles,
    string Message);

/*
 * Declares two immutable positional records holding a status snapshot and a job progress entry,
 * with value equality and no behavior of their own.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BrareVel.Watch;

namespace BrareVel.Watch.Services;

/// <summary>
/// Only LastSeen may be null, so a status can exist with no recorded contact time.
/// </summary>
public sealed record AgentApiStatus(
    bool IsReachable,
    string UptimeText,
    bool BrowserProviderConnected,
    string ProviderLabel,
    string Version,
    string ApiMessage,
    string ProviderMessage,
    string AgentMessage,
    DateTime? LastSeen);

/// <summary>
/// Every progress and group-count field is nullable, so an entry can be built before any progress
/// is reported.
/// </summary>
public sealed record JobSummaryEntry(
    string JobId,
    string JobType,
    string Status,
    DateTime StartedAt,
    TimeSpan? Duration,
    DateTime? LastProgressAt,
    string? LastProgressStage,
    string? LastProgressMessage,
    int? TotalFacebookGroups,
    int? CompletedFacebookGroups,
    int? CurrentFacebookGroupIndex,
    string? CurrentFacebookGroupUrl,
    string? CurrentAdsPowerGroupName);

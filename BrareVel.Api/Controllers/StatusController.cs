/*
 * Exposes read-only health endpoints that probe the browser-profile service and summarise stored
 * profiles by account status. GetStatus makes two independent attempts, a provider listing and a
 * rotation-health tally; a failure in either is logged and replaced by defaults rather than
 * failing the request. The provider key is normalised once in the constructor and used only for
 * labels, while the probe itself always goes through the injected AdsPower client.
 */
using Microsoft.AspNetCore.Mvc;
using BrareVel.Infrastructure.AdsPower;
using BrareVel.Application.Interfaces;
using BrareVel.Domain.Entities;

namespace BrareVel.Api.Controllers;

[ApiController]
[Route("api/status")]
public class StatusController : ControllerBase
{
    /// <summary>
    /// Set once when the type is first initialized, so uptime counts from then rather than from
    /// each request.
    /// </summary>
    private static readonly DateTime StartedAt = DateTime.UtcNow;

    private readonly IAdsPowerClient _adsPower;
    private readonly IProfileService _profiles;
    private readonly IAccountRotationService _rotation;
    private readonly ILogger<StatusController> _logger;
    private readonly string _browserProvider;

    public StatusController(
        IAdsPowerClient adsPower,
        IProfileService profiles,
        IAccountRotationService rotation,
        IConfiguration configuration,
        ILogger<StatusController> logger)
    {
        _adsPower = adsPower;
        _profiles = profiles;
        _rotation = rotation;
        _logger = logger;
        // Matching is case-insensitive; a missing or unrecognised setting falls back to
        // "adspower".
        _browserProvider = NormalizeProvider(configuration["BrowserProvider"]);
    }

    [HttpGet]
    [ProducesResponseType(typeof(SystemStatusResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetStatus(CancellationToken ct)
    {
        var now    = DateTime.UtcNow;
        var uptime = now - StartedAt;

        // Probe the configured browser provider
        bool browserProviderReachable;
        string browserProviderMessage;
        try
        {
            // Only the call's success and the list count are used here; the profiles themselves
            // are discarded.
            var profiles = await _adsPower.GetBrowserProfilesAsync(ct: ct);
            browserProviderReachable = true;
            browserProviderMessage = $"Connected — {profiles.Count} profile(s) available";
        }
        catch (Exception ex)
        {
            browserProviderReachable = false;
            browserProviderMessage = "Unreachable";
            _logger.LogWarning(ex, "{BrowserProvider} health-check failed", GetProviderDisplayName(_browserProvider));
        }

        // Profile counts
        int totalProfiles = 0;
        // These stay zero if the lookup below throws, so a zeroed summary can mean either no
        // profiles or a failed lookup.
        int healthy = 0, quarantined = 0, banned = 0;
        try
        {
            var domainProfiles = await _profiles.GetDomainProfilesAsync();
            totalProfiles = domainProfiles.Count;

            // The same `now` as the response timestamp is passed to GetStatus, so every status is
            // judged at one instant.
            var groupHealth = _rotation.GetAllGroupsHealth(domainProfiles);
            foreach (var h in groupHealth.Values.SelectMany(v => v))
            {
                switch (h.GetStatus(now))
                {
                    case AccountStatus.Active:
                    // Cooling accounts count as healthy; any status not listed is skipped, so the
                    // three counts need not add up to Total.
                    case AccountStatus.Cooling:      healthy++;     break;
                    case AccountStatus.Quarantined:  quarantined++; break;
                    case AccountStatus.Banned:       banned++;      break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not retrieve profile/rotation data for status");
        }

        // Only provider reachability decides "operational" versus "degraded"; a failed profile
        // lookup does not change it. The same reachability flag is repeated in several fields.
        return Ok(new SystemStatusResponse(
            Status:           browserProviderReachable ? "operational" : "degraded",
            Timestamp:        now,
            Uptime:           FormatUptime(uptime),
            UptimeSeconds:    (long)uptime.TotalSeconds,
            AdsPower:         new AdsPowerStatus(browserProviderReachable, browserProviderMessage),
            BrowserProvider:  new BrowserProviderStatus(
                GetProviderDisplayName(_browserProvider),
                _browserProvider,
                browserProviderReachable,
                browserProviderMessage),
            ProviderLabel:    GetProviderDisplayName(_browserProvider),
            AdsPowerConnected: browserProviderReachable,
            Profiles: new ProfileSummary(
                Total:       totalProfiles,
                Healthy:     healthy,
                Quarantined: quarantined,
                Banned:      banned),
            Version: typeof(Program).Assembly.GetName().Version?.ToString() ?? "1.0.0"));
    }

    /// <summary>Lightweight endpoint to check AdsPower connectivity with response time.</summary>
    [HttpGet("adspower")]
    [ProducesResponseType(typeof(AdsPowerDetailedStatus), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAdsPowerStatus(CancellationToken ct)
    {
        // Timing covers the whole call, including one that ends in an exception.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var profiles = await _adsPower.GetBrowserProfilesAsync(ct: ct);
            sw.Stop();
            return Ok(new AdsPowerDetailedStatus(
                Reachable:     true,
                Message:       "Connected",
                ResponseTimeMs: sw.ElapsedMilliseconds,
                ProfileCount:  profiles.Count,
                Profiles:      profiles.Select(p => new ProfileBrief(
                                   p.UserId, p.Name, p.GroupName)).ToList()));
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogWarning(ex, "Detailed provider status probe failed.");
            // This still returns 200, so callers must read Reachable rather than the HTTP status.
            return Ok(new AdsPowerDetailedStatus(
                Reachable:    false,
                Message:      "Unavailable",
                ResponseTimeMs: sw.ElapsedMilliseconds,
                ProfileCount: 0,
                Profiles:     new List<ProfileBrief>()));
        }
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private static string FormatUptime(TimeSpan ts)
    {
        // Each branch shows the largest whole unit plus the next two smaller parts, e.g. 1 day 2 h
        // 3 m 4 s gives "1d 2h 3m", and 90 s gives "1m 30s".
        if (ts.TotalDays >= 1)  return $"{(int)ts.TotalDays}d {ts.Hours}h {ts.Minutes}m";
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m {ts.Seconds}s";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
        return $"{ts.Seconds}s";
    }

    /// <summary>
    /// A null setting falls through to the default arm, the same as an unknown one.
    /// </summary>
    private static string NormalizeProvider(string? provider) => provider?.ToLowerInvariant() switch
    {
        "gologin" => "gologin",
        "ixbrowser" => "ixbrowser",
        _ => "adspower"
    };

    /// <summary>
    /// Expects an already-normalised key; anything else is labelled AdsPower.
    /// </summary>
    private static string GetProviderDisplayName(string provider) => provider switch
    {
        "gologin" => "GoLogin",
        "ixbrowser" => "IXBrowser",
        _ => "AdsPower"
    };
}

// ── Response DTOs ──────────────────────────────────────────────────────────

public record SystemStatusResponse(
    string Status,
    DateTime Timestamp,
    string Uptime,
    long UptimeSeconds,
    AdsPowerStatus AdsPower,
    BrowserProviderStatus BrowserProvider,
    string ProviderLabel,
    bool AdsPowerConnected,
    ProfileSummary Profiles,
    string Version);

/// <summary>
/// Carries the same reachability and message as BrowserProviderStatus.
/// </summary>
public record AdsPowerStatus(bool Reachable, string Message);

/// <summary>
/// Provider holds the display name and Key the normalised lowercase key.
/// </summary>
public record BrowserProviderStatus(
    string Provider,
    string Key,
    bool Reachable,
    string Message);

/// <summary>
/// Total is the stored profile count, while the other three come from the rotation health entries.
/// </summary>
public record ProfileSummary(
    int Total,
    int Healthy,
    int Quarantined,
    int Banned);

/*
 * Exposes HTTP endpoints under api/adspower that pass requests to the injected AdsPower client and
 * to the active-browsers query handler, wrapping their results in 200 responses. Status reporting
 * first checks reachability, then times a profile listing and flattens each profile into a brief
 * record. Open and close requests reject a blank UserId with 400 before calling the client.
 * Closing all active browsers first asks the query handler for the current list, then closes each
 * one through the client in turn.
 */
using Microsoft.AspNetCore.Mvc;
using BrareVel.Api.Models;
using BrareVel.Application.Features.AdsPower.Queries;
using BrareVel.Application.Features.Discovery.Commands;
using BrareVel.Infrastructure.AdsPower;

namespace BrareVel.Api.Controllers;

[ApiController]
[Route("api/adspower")]
public class AdsPowerController(
    IAdsPowerClient adsPower,
    ProfileWorkQueue workQueue,
    GetActiveBrowsersQueryHandler activeBrowsersHandler) : ControllerBase
{
    [HttpGet("status")]
    public async Task<ActionResult<AdsPowerDetailedStatus>> GetDetailedStatus(CancellationToken ct)
    {
        // Timing starts only after the availability check, so ResponseTimeMs covers just the
        // profile listing. An unreachable service still returns 200, with zero time, zero count
        // and an empty list rather than an error status.
        var reachable = await adsPower.CheckAvailabilityAsync(ct);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        if (!reachable)
        {
            return Ok(new AdsPowerDetailedStatus(false, "AdsPower is not reachable", 0, 0, []));
        }

        try
        {
            var profiles = await adsPower.GetBrowserProfilesAsync(ct: ct);
            sw.Stop();

            return Ok(new AdsPowerDetailedStatus(
                Reachable: true,
                Message: $"Connected - {profiles.Count} profiles found",
                ResponseTimeMs: sw.ElapsedMilliseconds,
                ProfileCount: profiles.Count,
                Profiles: profiles.Select(p => new ProfileBrief(p.UserId, p.Name, p.GroupName)).ToList()
            ));
        }
        catch (Exception ex)
        {
            // A listing failure still reports Reachable as true, because the availability check
            // passed. The exception message goes into Message along with the time elapsed up to
            // the failure.
            sw.Stop();
            return Ok(new AdsPowerDetailedStatus(true, $"Connected but error listing profiles: {ex.Message}", sw.ElapsedMilliseconds, 0, []));
        }
    }

    [HttpGet("profiles")]
    public async Task<ActionResult<List<AdsPowerProfile>>> GetAllProfiles(CancellationToken ct)
    {
        return Ok(await adsPower.GetBrowserProfilesAsync(ct: ct));
    }

    [HttpGet("profiles/free")]
    public async Task<ActionResult<List<AdsPowerProfile>>> GetFreeProfiles(CancellationToken ct)
    {
        var free = await adsPower.GetFreeProfilesAsync(ct);
        // ToList turns whatever sequence the client returns into the List the action declares.
        return Ok(free.ToList());
    }

    [HttpPost("profiles/sync")]
    public async Task<IActionResult> SyncProfiles(CancellationToken ct)
    {
        var count = await adsPower.SyncProfilesToDbAsync(ct: ct);
        return Ok(new { Synced = count });
    }

    [HttpGet("groups")]
    public async Task<ActionResult<List<AdsPowerGroup>>> GetGroups(CancellationToken ct)
    {
        return Ok(await adsPower.GetGroupsAsync(ct));
    }

    [HttpPost("profiles/open")]
    public async Task<ActionResult<OpenBrowserResult>> OpenBrowser([FromBody] OpenBrowserRequest request, CancellationToken ct)
    {
        // A null, empty or whitespace-only UserId gets 400 without contacting the client.
        if (string.IsNullOrWhiteSpace(request.UserId))
            return BadRequest("UserId is required");

        var result = await adsPower.OpenBrowserAsync(request.UserId, ct: ct);
        return Ok(result);
    }

    [HttpPost("profiles/close")]
    public async Task<IActionResult> CloseBrowser([FromBody] CloseBrowserRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.UserId))
            return BadRequest("UserId is required");

        var closed = await adsPower.CloseBrowserAsync(request.UserId, ct);
        return Ok(new { Closed = closed });
    }

    [HttpPost("profiles/close-all-active")]
    public async Task<IActionResult> CloseAllActiveBrowsers(CancellationToken ct)
    {
        var active = await activeBrowsersHandler.HandleAsync(new GetActiveBrowsersQuery(), ct);
        var closedCount = 0;
        // Browsers are closed one at a time, and only closes that return true are counted, so
        // three active browsers with one refusal give Closed = 2. An exception from any close ends
        // the loop before a count is returned.
        foreach (var browser in active.Browsers)
        {
            var closed = await adsPower.CloseBrowserAsync(browser.AdsPowerUserId, ct);
            if (closed) closedCount++;
        }
        return Ok(new { Closed = closedCount });
    }

    [HttpGet("profiles/active-browsers")]
    public async Task<IActionResult> GetActiveBrowsers(CancellationToken ct)
    {
        var result = await activeBrowsersHandler.HandleAsync(new GetActiveBrowsersQuery(), ct);
        return Ok(result);
    }
}

// -- Response DTOs --

public record AdsPowerDetailedStatus(
    bool Reachable,
    string Message,
    long ResponseTimeMs,
    int ProfileCount,
    List<ProfileBrief> Profiles
);

/// <summary>
/// A trimmed view of a profile used in the status response, carrying only its id, name and group.
/// </summary>
public record ProfileBrief(
    string UserId,
    string Name,
    string GroupName
);

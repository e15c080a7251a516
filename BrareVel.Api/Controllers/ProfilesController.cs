using Microsoft.AspNetCore.Mvc;
using BrareVel.Application.DTOs;
using BrareVel.Application.Interfaces;
using BrareVel.Application.Services;
using BrareVel.Domain.Entities;
using BrareVel.Infrastructure.Security;

namespace BrareVel.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class ProfilesController : ControllerBase
{
    private readonly IProfileService _profileService;
    private readonly IAccountRotationService  _rotationService;
    private readonly IProfileSessionLeaseManager _profileLeases;
    private readonly ILogger<ProfilesController> _logger;
    private readonly string _browserProvider;

    public ProfilesController(
        IProfileService profileService,
        IAccountRotationService rotationService,
        IProfileSessionLeaseManager profileLeases,
        IConfiguration configuration,
        ILogger<ProfilesController> logger)
    {
        _profileService = profileService;
        _rotationService = rotationService;
        _profileLeases = profileLeases;
        _logger = logger;
        // Read once per controller instance; a config change takes effect on the next request.
        _browserProvider = NormalizeProvider(configuration["BrowserProvider"]);
    }

    [HttpGet]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetProfiles()
    {
        try
        {
            var profiles = await _profileService.GetProfilesAsync();
            return Ok(new { success = true, count = profiles.Count, data = profiles });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list profiles");
            // The client gets only a generic message; details go to the log.
            return StatusCode(StatusCodes.Status500InternalServerError,  new { success = false, error = RuntimeExposureGuard.GenericFailure("Profile lookup")  });
        }
    }

    [HttpGet("operations")]
    [ProducesResponseType(typeof(ProfileOperationsSnapshotDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetProfileOperations(CancellationToken ct)
    {
        try
        {
            // The timestamp is taken before the data is gathered, so it marks the start of the
            // snapshot, not its end.
            var retrievedAtUtc = DateTime.UtcNow;
            var profiles = await _profileService.GetDomainProfilesAsync();
            var allHealth = _rotationService.GetAllGroupsHealth(profiles);
            // Ordinal set so per-profile lease lookups match ids exactly, as the 404 check does.
            var leasedIds = _profileLeases.GetInUseProfileIds().ToHashSet(StringComparer.Ordinal);
            var source = GetProviderDisplayName(_browserProvider);

            return Ok(new ProfileOperationsSnapshotDto
            {
                RetrievedAtUtc = retrievedAtUtc,
                ProviderSource = source,
                Profiles = AgentProfileSnapshotFactory.Create(
                    profiles,
                    allHealth,
                    leasedIds,
                    source,
                    retrievedAtUtc)
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to build profile operations snapshot");
            return StatusCode(
                StatusCodes.Status500InternalServerError,
                new { success = false, error = RuntimeExposureGuard.GenericFailure("Profile operations snapshot") });
        }
    }

    [HttpPost("{profileId}/operator-action")]
    [ProducesResponseType(typeof(ProfileOperatorActionResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(object), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> ApplyOperatorAction(
        string profileId,
        [FromBody] ProfileOperatorActionRequestDto request,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(profileId))
        {
            return BadRequest(new { success = false, error = "Profile id is required." });
        }

        if (!TryParseOperatorAction(request.Action, out var action))
        {
            return BadRequest(new { success = false, error = "Unsupported operator action." });
        }

        try
        {
            var profiles = await _profileService.GetDomainProfilesAsync();
            // Route ids are matched against UserId, case-sensitively. An unknown id returns 404
            // before any action is applied.
            if (!profiles.Any(profile => string.Equals(profile.UserId, profileId, StringComparison.Ordinal)))
            {
                return NotFound(new { success = false, error = "Profile not found." });
            }

            // The action is applied before health is recomputed so the returned profile shows its
            // effect. The profile list fetched above is reused, since the action is assumed not to
            // change which profiles exist.
            _rotationService.ApplyOperatorAction(profileId, action, request.Note);

            var retrievedAtUtc = DateTime.UtcNow;
            var allHealth = _rotationService.GetAllGroupsHealth(profiles);
            var leasedIds = _profileLeases.GetInUseProfileIds().ToHashSet(StringComparer.Ordinal);
            var source = GetProviderDisplayName(_browserProvider);
            // Profile is null in the response if the factory emits no entry with this id.
            var updatedProfile = AgentProfileSnapshotFactory
                .Create(profiles, allHealth, leasedIds, source, retrievedAtUtc)
                .FirstOrDefault(profile => string.Equals(profile.ProfileId, profileId, StringComparison.Ordinal));

            return Ok(new ProfileOperatorActionResponseDto
            {
                Success = true,
                Message = $"{action} applied to {profileId}.",
                Profile = updatedProfile
            });
        }
        catch (Exception ex)
        {
            // Logs the raw action text, since the failure may occur after parsing with any input
            // form.
            _logger.LogError(ex, "Failed to apply operator action {Action} to profile {ProfileId}", request.Action, profileId);
            return StatusCode(
                StatusCodes.Status500InternalServerError,
                new { success = false, error = RuntimeExposureGuard.GenericFailure("Profile operator action") });
        }
    }

    private static bool TryParseOperatorAction(string? raw, out ProfileOperatorAction action)
    {
        action = default;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        // Trimmed and case-insensitive, so " pause " and "Pause" parse alike.
        return Enum.TryParse(raw.Trim(), ignoreCase: true, out action);
    }

    /// <summary>
    /// Case-insensitive. Any other value, including a missing setting, falls back to "adspower".
    /// </summary>
    private static string NormalizeProvider(string? provider)
    {
        if (string.Equals(provider, "gologin", StringComparison.OrdinalIgnoreCase))
        {
            return "gologin";
        }

        return string.Equals(provider, "ixbrowser", StringComparison.OrdinalIgnoreCase)
            ? "ixbrowser"
            : "adspower";
    }

    /// <summary>
    /// Expects a value already passed through NormalizeProvider; anything else shows as AdsPower.
    /// </summary>
    private static string GetProviderDisplayName(string provider)
    {
        return provider switch
        {
            "gologin" => "GoLogin",
            "ixbrowser" => "IXBrowser",
            _ => "AdsPower",
        };
    }
}

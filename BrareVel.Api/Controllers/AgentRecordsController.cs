using Microsoft.AspNetCore.Mvc;
using BrareVel.Application.DTOs;
using BrareVel.Infrastructure.Persistence;

namespace BrareVel.Api.Controllers;

/// <summary>
/// Serves the jobs and account imports the agent records in the database; the Watch polls both.
/// </summary>
[ApiController]
public class AgentRecordsController(AgentRecordStore records) : ControllerBase
{
    [HttpGet("api/jobs")]
    public async Task<ActionResult<IReadOnlyList<AgentJobDto>>> GetJobs(CancellationToken ct)
    {
        return Ok(await records.ListJobsAsync(ct));
    }

    [HttpGet("api/account-imports")]
    public async Task<IActionResult> GetAccountImports(CancellationToken ct)
    {
        var retrievedAtUtc = DateTime.UtcNow;
        var accountImports = await records.ListAccountImportsAsync(ct);
        return Ok(new { retrievedAtUtc, accountImports });
    }
}

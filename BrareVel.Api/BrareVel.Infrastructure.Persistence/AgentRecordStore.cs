using BrareVel.Application.DTOs;

namespace BrareVel.Infrastructure.Persistence;

/// <summary>
/// Reads the jobs and account imports that the agent records; the API never writes them.
/// </summary>
public sealed class AgentRecordStore(BrareVelDatabase database)
{
    public async Task<IReadOnlyList<AgentJobDto>> ListJobsAsync(CancellationToken ct)
    {
        await using var connection = database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT job_id, job_type, status, started_at_utc, ended_at_utc,
                   last_progress_at_utc, last_progress_stage, last_progress_message,
                   total_facebook_groups, completed_facebook_groups, current_facebook_group_index,
                   current_facebook_group_url, current_adspower_group_name
            FROM jobs
            ORDER BY started_at_utc DESC
            """;

        var jobs = new List<AgentJobDto>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var startedAt = BrareVelDatabase.ReadUtc(reader, 3)!.Value;
            var endedAt = BrareVelDatabase.ReadUtc(reader, 4);
            jobs.Add(new AgentJobDto(
                JobId: reader.GetString(0),
                JobType: reader.GetString(1),
                Status: reader.GetString(2),
                StartedAt: startedAt,
                Duration: endedAt - startedAt,
                LastProgressAt: BrareVelDatabase.ReadUtc(reader, 5),
                LastProgressStage: BrareVelDatabase.ReadText(reader, 6),
                LastProgressMessage: BrareVelDatabase.ReadText(reader, 7),
                TotalFacebookGroups: BrareVelDatabase.ReadInt(reader, 8),
                CompletedFacebookGroups: BrareVelDatabase.ReadInt(reader, 9),
                CurrentFacebookGroupIndex: BrareVelDatabase.ReadInt(reader, 10),
                CurrentFacebookGroupUrl: BrareVelDatabase.ReadText(reader, 11),
                CurrentAdsPowerGroupName: BrareVelDatabase.ReadText(reader, 12)));
        }
        return jobs;
    }

    public async Task<IReadOnlyList<AccountImportRecordDto>> ListAccountImportsAsync(CancellationToken ct)
    {
        await using var connection = database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT email, profile_id, imported_via, status, step, error, created_at_utc, updated_at_utc
            FROM account_imports
            ORDER BY created_at_utc DESC, id DESC
            """;

        var imports = new List<AccountImportRecordDto>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            imports.Add(new AccountImportRecordDto
            {
                Email = BrareVelDatabase.ReadText(reader, 0),
                ProfileId = BrareVelDatabase.ReadText(reader, 1),
                ImportedVia = BrareVelDatabase.ReadText(reader, 2),
                Status = reader.GetString(3),
                Step = BrareVelDatabase.ReadText(reader, 4),
                Error = BrareVelDatabase.ReadText(reader, 5),
                CreatedAtUtc = BrareVelDatabase.ReadUtc(reader, 6)!.Value,
                UpdatedAtUtc = BrareVelDatabase.ReadUtc(reader, 7)!.Value
            });
        }
        return imports;
    }
}

using BrareVel.Application.DTOs;
using BrareVel.Application.Interfaces;
using BrareVel.Domain.Entities;
using Microsoft.Data.Sqlite;

namespace BrareVel.Infrastructure.Persistence;

public sealed class SqliteProfileService(BrareVelDatabase database) : IProfileService
{
    public async Task<IReadOnlyList<ProfileDto>> GetProfilesAsync()
    {
        var profiles = await GetDomainProfilesAsync();
        return profiles
            .Select(p => new ProfileDto(p.UserId, p.Name, p.GroupName, p.FirstSeenAtUtc, p.LastSyncedAtUtc))
            .ToList();
    }

    public async Task<IReadOnlyList<Profile>> GetDomainProfilesAsync()
    {
        await using var connection = database.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT user_id, name, group_name, first_seen_at_utc, last_synced_at_utc
            FROM profiles
            ORDER BY name, user_id
            """;

        var profiles = new List<Profile>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            profiles.Add(new Profile
            {
                UserId = reader.GetString(0),
                Name = reader.GetString(1),
                GroupName = reader.GetString(2),
                FirstSeenAtUtc = BrareVelDatabase.ReadUtc(reader, 3)!.Value,
                LastSyncedAtUtc = BrareVelDatabase.ReadUtc(reader, 4)!.Value
            });
        }
        return profiles;
    }

    /// <summary>
    /// Inserts new profiles and refreshes the name and group of known ones. The first-seen time and
    /// the rotation and operator columns of a known profile are left as they are.
    /// </summary>
    public async Task UpsertAsync(IEnumerable<Profile> profiles, CancellationToken ct)
    {
        await using var connection = database.Open();
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO profiles (user_id, name, group_name, first_seen_at_utc, last_synced_at_utc)
            VALUES ($userId, $name, $groupName, $syncedAt, $syncedAt)
            ON CONFLICT (user_id) DO UPDATE SET
                name = excluded.name,
                group_name = excluded.group_name,
                last_synced_at_utc = excluded.last_synced_at_utc
            """;
        var userId = command.Parameters.Add("$userId", SqliteType.Text);
        var name = command.Parameters.Add("$name", SqliteType.Text);
        var groupName = command.Parameters.Add("$groupName", SqliteType.Text);
        var syncedAt = command.Parameters.Add("$syncedAt", SqliteType.Text);

        foreach (var profile in profiles)
        {
            userId.Value = profile.UserId;
            name.Value = profile.Name;
            groupName.Value = profile.GroupName;
            syncedAt.Value = BrareVelDatabase.ToText(profile.LastSyncedAtUtc);
            await command.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
    }
}

using BrareVel.Application.Interfaces;
using BrareVel.Domain.Entities;
using Microsoft.Data.Sqlite;

namespace BrareVel.Infrastructure.Persistence;

/// <summary>
/// Keeps the operator state on the profile's row, so it outlives a restart of the API.
/// </summary>
public sealed class SqliteAccountRotationService(BrareVelDatabase database) : IAccountRotationService
{
    public IReadOnlyDictionary<string, IReadOnlyList<AccountHealth>> GetAllGroupsHealth(IReadOnlyList<Profile> profiles)
    {
        var wanted = profiles.Select(p => p.UserId).ToHashSet(StringComparer.Ordinal);

        using var connection = database.Open();
        var history = ReadHistory(connection);
        using var command = connection.CreateCommand();
        // The email is that of the profile's newest import that has not failed, as a failed one
        // leaves no account in the profile.
        command.CommandText = """
            SELECT p.user_id, p.group_name, p.account_status, p.cooldown_until_utc,
                   p.operator_paused, p.operator_disabled, p.operator_note,
                   (SELECT i.email FROM account_imports i
                    WHERE i.profile_id = p.user_id AND i.status != $failed
                    ORDER BY i.created_at_utc DESC, i.id DESC LIMIT 1),
                   a.last_used_at_utc, a.last_post_at_utc, a.last_post_target,
                   a.last_comment_at_utc, a.last_comment_target, a.total_posts, a.total_comments,
                   a.consecutive_failures, a.needs_verification
            FROM profiles p
            LEFT JOIN profile_activity a ON a.profile_id = p.user_id
            """;
        command.Parameters.AddWithValue("$failed", "failed");

        var health = new List<AccountHealth>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var userId = reader.GetString(0);
            if (!wanted.Contains(userId))
                continue;

            // A status the agent wrote that is not one of ours counts as Active.
            var recorded = Enum.TryParse<AccountStatus>(reader.GetString(2), ignoreCase: true, out var status)
                ? status
                : AccountStatus.Active;

            health.Add(new AccountHealth(
                userId,
                reader.GetString(1),
                recorded,
                BrareVelDatabase.ReadUtc(reader, 3),
                reader.GetBoolean(4),
                reader.GetBoolean(5),
                BrareVelDatabase.ReadText(reader, 6),
                new ProfileActivity(
                    BrareVelDatabase.ReadText(reader, 7),
                    BrareVelDatabase.ReadUtc(reader, 8),
                    BrareVelDatabase.ReadUtc(reader, 9),
                    BrareVelDatabase.ReadText(reader, 10),
                    BrareVelDatabase.ReadUtc(reader, 11),
                    BrareVelDatabase.ReadText(reader, 12),
                    BrareVelDatabase.ReadInt(reader, 13) ?? 0,
                    BrareVelDatabase.ReadInt(reader, 14) ?? 0,
                    BrareVelDatabase.ReadInt(reader, 15) ?? 0,
                    BrareVelDatabase.ReadInt(reader, 16) == 1,
                    history.GetValueOrDefault(userId) ?? [])));
        }

        return health
            .GroupBy(h => h.GroupName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<AccountHealth>)g.ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// The agent's history entries by profile, newest first.
    /// </summary>
    private static Dictionary<string, List<ProfileActivityEntry>> ReadHistory(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT profile_id, at_utc, kind, detail, target
            FROM profile_history
            ORDER BY at_utc DESC, id DESC
            """;

        var history = new Dictionary<string, List<ProfileActivityEntry>>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var profileId = reader.GetString(0);
            if (!history.TryGetValue(profileId, out var entries))
                history[profileId] = entries = [];
            entries.Add(new ProfileActivityEntry(
                BrareVelDatabase.ReadUtc(reader, 1)!.Value,
                reader.GetString(2),
                reader.GetString(3),
                BrareVelDatabase.ReadText(reader, 4)));
        }
        return history;
    }

    /// <summary>
    /// Pause and Resume set the pause flag, DisableAll and EnableAll the disable flag; the other
    /// flag stays. The note of the latest action replaces the operator note.
    /// </summary>
    public void ApplyOperatorAction(string profileId, ProfileOperatorAction action, string? note)
    {
        bool? paused = action switch
        {
            ProfileOperatorAction.Pause => true,
            ProfileOperatorAction.Resume => false,
            _ => null
        };
        bool? disabled = action switch
        {
            ProfileOperatorAction.DisableAll => true,
            ProfileOperatorAction.EnableAll => false,
            _ => null
        };

        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE profiles SET
                operator_paused = COALESCE($paused, operator_paused),
                operator_disabled = COALESCE($disabled, operator_disabled),
                operator_note = $note
            WHERE user_id = $userId
            """;
        command.Parameters.AddWithValue("$paused", (object?)paused ?? DBNull.Value);
        command.Parameters.AddWithValue("$disabled", (object?)disabled ?? DBNull.Value);
        command.Parameters.AddWithValue("$note", string.IsNullOrWhiteSpace(note) ? DBNull.Value : note.Trim());
        command.Parameters.AddWithValue("$userId", profileId);
        command.ExecuteNonQuery();
    }
}

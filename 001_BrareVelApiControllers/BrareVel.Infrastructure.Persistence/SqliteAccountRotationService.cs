using BrareVel.Application.Interfaces;
using BrareVel.Domain.Entities;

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
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT user_id, group_name, account_status, cooldown_until_utc,
                   operator_paused, operator_disabled, operator_note
            FROM profiles
            """;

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
                BrareVelDatabase.ReadText(reader, 6)));
        }

        return health
            .GroupBy(h => h.GroupName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<AccountHealth>)g.ToList(), StringComparer.Ordinal);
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

using System.Globalization;
using Microsoft.Data.Sqlite;

namespace BrareVel.Infrastructure.Persistence;

/// <summary>
/// The one SQLite database the API reads and writes, named by ConnectionStrings:BrareVel. The
/// agent fills <c>jobs</c>, <c>account_imports</c>, <c>profile_activity</c> and
/// <c>profile_history</c> and may record a profile's <c>account_status</c> and
/// <c>cooldown_until_utc</c>; the API owns the rest. Times are stored as ISO-8601 text in UTC.
/// A profile's activity has tables of its own rather than columns on <c>profiles</c>, so that a
/// database from an earlier run gains them at start.
/// </summary>
public sealed class BrareVelDatabase(IConfiguration configuration)
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS profiles (
            user_id            TEXT PRIMARY KEY,
            name               TEXT NOT NULL,
            group_name         TEXT NOT NULL DEFAULT '',
            first_seen_at_utc  TEXT NOT NULL,
            last_synced_at_utc TEXT NOT NULL,
            account_status     TEXT NOT NULL DEFAULT 'Active',
            cooldown_until_utc TEXT,
            operator_paused    INTEGER NOT NULL DEFAULT 0,
            operator_disabled  INTEGER NOT NULL DEFAULT 0,
            operator_note      TEXT
        );

        CREATE TABLE IF NOT EXISTS jobs (
            job_id                       TEXT PRIMARY KEY,
            job_type                     TEXT NOT NULL DEFAULT 'Facebook post',
            status                       TEXT NOT NULL,
            started_at_utc               TEXT NOT NULL,
            ended_at_utc                 TEXT,
            last_progress_at_utc         TEXT,
            last_progress_stage          TEXT,
            last_progress_message        TEXT,
            total_facebook_groups        INTEGER,
            completed_facebook_groups    INTEGER,
            current_facebook_group_index INTEGER,
            current_facebook_group_url   TEXT,
            current_adspower_group_name  TEXT
        );

        CREATE TABLE IF NOT EXISTS account_imports (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            email          TEXT,
            profile_id     TEXT,
            imported_via   TEXT,
            status         TEXT NOT NULL,
            step           TEXT,
            error          TEXT,
            created_at_utc TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS profile_activity (
            profile_id           TEXT PRIMARY KEY,
            last_used_at_utc     TEXT,
            last_post_at_utc     TEXT,
            last_post_target     TEXT,
            last_comment_at_utc  TEXT,
            last_comment_target  TEXT,
            total_posts          INTEGER NOT NULL DEFAULT 0,
            total_comments       INTEGER NOT NULL DEFAULT 0,
            consecutive_failures INTEGER NOT NULL DEFAULT 0,
            needs_verification   INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE IF NOT EXISTS profile_history (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            profile_id TEXT NOT NULL,
            at_utc     TEXT NOT NULL,
            kind       TEXT NOT NULL,
            detail     TEXT NOT NULL,
            target     TEXT
        );
        """;

    private string ConnectionString => configuration.GetConnectionString("BrareVel")
        ?? throw new InvalidOperationException("ConnectionStrings:BrareVel is not set.");

    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        return connection;
    }

    public void EnsureCreated()
    {
        var dataSource = new SqliteConnectionStringBuilder(ConnectionString).DataSource;
        var directory = Path.GetDirectoryName(Path.GetFullPath(dataSource));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
    }

    public static string ToText(DateTime value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset, as another writer may leave it, is taken as UTC.
    /// </summary>
    public static DateTime? ReadUtc(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
            ? null
            : DateTime.Parse(
                reader.GetString(ordinal),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    public static string? ReadText(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    public static int? ReadInt(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
}

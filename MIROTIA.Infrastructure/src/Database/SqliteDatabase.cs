using Microsoft.Data.Sqlite;

namespace MIROTIA.Infrastructure.Database;

/// <summary>
/// The shared SQLite file of the notification and cleaning-history services; it sits with the
/// other user data in %LOCALAPPDATA%\MIROTIA unless a path is passed.
/// </summary>
public sealed class SqliteDatabase
{
    public SqliteDatabase(string? databasePath = null)
    {
        var path = databasePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIROTIA");
            path = Path.Combine(dir, "mirotia.db");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        ConnectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
    }

    public string ConnectionString { get; }

    /// <summary>
    /// Idempotent, so every operation may call it first. The cleaning_history columns are in the
    /// order SqliteHistoryService reads them.
    /// </summary>
    public async Task InitializeSchemaAsync()
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
        CREATE TABLE IF NOT EXISTS notifications (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            timestamp_utc TEXT NOT NULL,
            title TEXT NOT NULL,
            message TEXT NOT NULL,
            severity INTEGER NOT NULL,
            is_read INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS cleaning_history (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            timestamp_utc TEXT NOT NULL,
            operation_type TEXT NOT NULL,
            categories TEXT NOT NULL,
            files_removed INTEGER NOT NULL,
            space_recovered_bytes INTEGER NOT NULL,
            failed_operations INTEGER NOT NULL,
            final_status TEXT NOT NULL,
            details TEXT NOT NULL
        );
        """;
        await command.ExecuteNonQueryAsync();
    }
}

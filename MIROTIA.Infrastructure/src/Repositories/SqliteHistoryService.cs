/*
 * Records each cleaning run as one row in a SQLite database and reads the rows back as history
 * records. Every public operation first asks the shared SqliteDatabase to set up the schema, then
 * opens its own connection, runs one command and disposes both. SQL text, parameter names,
 * separators and formats all come from StringTable. On insert, list fields are joined into single
 * strings and the completion time is stored as round-trip text; on read, columns are mapped back
 * by position.
 */
using Microsoft.Data.Sqlite;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;
using MIROTIA.Infrastructure.Database;
using MIROTIA.Infrastructure.StringTables;

namespace MIROTIA.Infrastructure.Repositories;

public sealed class SqliteHistoryService : IHistoryService
{
    /// <summary>
    /// Supplies the connection string and schema setup shared by every method.
    /// </summary>
    private readonly SqliteDatabase _db;

    public SqliteHistoryService(SqliteDatabase db)
    {
        _db = db;
    }

    public Task InitializeAsync()
    {
        return _db.InitializeSchemaAsync();
    }

    public async Task AddCleaningRecordAsync(CleanSummaryResult summary)
    {
        // Repeating schema setup here lets callers skip InitializeAsync without hitting a missing
        // table.
        await _db.InitializeSchemaAsync();

        await using var connection = new SqliteConnection(_db.ConnectionString);
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        command.CommandText = StringTable.InsertCleaningRecordSql();
        command.Parameters.AddWithValue(StringTable.TimestampParameter(), summary.CompletedAtUtc.ToString(StringTable.RoundTripDateFormat()));
        command.Parameters.AddWithValue(StringTable.OperationParameter(), summary.OperationType);
        // Categories and notes each collapse into one text column; an empty list binds an empty
        // string.
        command.Parameters.AddWithValue(StringTable.CategoriesParameter(), string.Join(StringTable.CategorySeparator(), summary.CategoriesProcessed));
        command.Parameters.AddWithValue(StringTable.RemovedParameter(), summary.RemovedFilesCount);
        command.Parameters.AddWithValue(StringTable.FreedParameter(), summary.FreedBytes);
        command.Parameters.AddWithValue(StringTable.FailedParameter(), summary.FailedOperationsCount);
        command.Parameters.AddWithValue(StringTable.StatusParameter(), summary.Status);
        command.Parameters.AddWithValue(StringTable.DetailsParameter(), string.Join(StringTable.NoteSeparator(), summary.Notes));

        await command.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<CleaningHistoryRecord>> GetCleaningHistoryAsync(string? search = null, int limit = 200)
    {
        await _db.InitializeSchemaAsync();

        var items = new List<CleaningHistoryRecord>();
        await using var connection = new SqliteConnection(_db.ConnectionString);
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(search))
        {
            command.CommandText = StringTable.SelectRecentSql();
        }
        else
        {
            command.CommandText = StringTable.SearchRecentSql();
            // The trimmed term, wrapped on both sides with the wildcard value, is bound as a
            // parameter, so user text is never spliced into the SQL.
            command.Parameters.AddWithValue(StringTable.SearchParameter(), StringTable.LikeWildcard() + search.Trim() + StringTable.LikeWildcard());
        }

        // Bound in both branches, so both queries must declare this parameter.
        command.Parameters.AddWithValue(StringTable.LimitParameter(), limit);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Ordinals 0 to 8 must match the column order of both SELECT queries. A timestamp that
            // fails to parse becomes the current UTC time instead of failing the whole read.
            items.Add(new CleaningHistoryRecord
            {
                Id = reader.GetInt64(0),
                TimestampUtc = DateTime.TryParse(reader.GetString(1), out var ts) ? ts.ToUniversalTime() : DateTime.UtcNow,
                OperationType = reader.GetString(2),
                Categories = reader.GetString(3),
                FilesRemoved = reader.GetInt64(4),
                SpaceRecoveredBytes = reader.GetInt64(5),
                FailedOperations = reader.GetInt64(6),
                FinalStatus = reader.GetString(7),
                Details = reader.GetString(8)
            });
        }

        return items;
    }

    public async Task ClearHistoryAsync()
    {
        await _db.InitializeSchemaAsync();

        await using var connection = new SqliteConnection(_db.ConnectionString);
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        command.CommandText = StringTable.DeleteAllSql();
        await command.ExecuteNonQueryAsync();
    }
}

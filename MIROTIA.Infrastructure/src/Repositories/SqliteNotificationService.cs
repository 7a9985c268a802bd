/*
 * Keeps notifications in a SQLite table and mirrors the newest 60 of them, newest first, in an
 * in-memory list that callers read through Notifications and UnreadCount. InitializeAsync reloads
 * that list from the table. AddAsync, MarkAllReadAsync and ClearAsync write to the table first and
 * then make the same change to the list. Each public method ensures the schema before opening its
 * own connection, and raises NotificationsChanged after updating the list if it runs to the end.
 * AddAsync does nothing while notifications are turned off in the current settings.
 */
using Microsoft.Data.Sqlite;
using MIROTIA.Core.Enums;
using MIROTIA.Core.Interfaces;
using System.Data;
using MIROTIA.Core.Models;
using MIROTIA.Infrastructure.Database;

namespace MIROTIA.Infrastructure.Repositories;

public sealed class SqliteNotificationService : INotificationService
{
    private readonly SqliteDatabase _db;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Newest-first cache, capped at 60 by both the load query and AddAsync; rows in the table
    /// itself are not trimmed.
    /// </summary>
    private readonly List<AppNotificationItem> _notifications = [];

    public SqliteNotificationService(SqliteDatabase db, ISettingsService settingsService)
    {
        _db = db;
        _settingsService = settingsService;
    }

    public event EventHandler? NotificationsChanged;

    public IReadOnlyList<AppNotificationItem> Notifications => _notifications;

    /// <summary>
    /// Counted over the cached list only, so unread rows older than the newest 60 are not included.
    /// </summary>
    public int UnreadCount => _notifications.Count(n => !n.IsRead);

    public async Task InitializeAsync()
    {
        await _db.InitializeSchemaAsync();
        // Clearing before the query makes a repeated call replace the list instead of appending
        // duplicates.
        _notifications.Clear();
        await using var connection = new SqliteConnection(_db.ConnectionString);
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT id, timestamp_utc, title, message, severity, is_read
        FROM notifications
        ORDER BY id DESC
        LIMIT 60;
        """;

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // A timestamp that fails to parse falls back to the current time. A parsed value is
            // converted to UTC, so a round-trip string written by AddAsync comes back as the same
            // instant.
            _notifications.Add(new AppNotificationItem
            {
                Id = reader.GetInt64(0),
                TimestampUtc = DateTime.TryParse(reader.GetString(1), out var ts) ? ts.ToUniversalTime() : DateTime.UtcNow,
                Title = reader.GetString(2),
                Message = reader.GetString(3),
                Severity = (NotificationSeverity)reader.GetInt32(4),
                IsRead = reader.GetInt32(5) == 1
            });
        }

        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task AddAsync(string title, string message, NotificationSeverity severity = NotificationSeverity.Info)
    {
        // Returns before touching the database, so a disabled notification is neither stored nor
        // shown.
        if (!_settingsService.Current.NotificationsEnabled)
        {
            return;
        }

        await _db.InitializeSchemaAsync();
        var now = DateTime.UtcNow;

        await using var connection = new SqliteConnection(_db.ConnectionString);
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        command.CommandText = """
        INSERT INTO notifications (timestamp_utc, title, message, severity, is_read)
        VALUES ($ts, $title, $message, $severity, 0);
        SELECT last_insert_rowid();
        """;
        // The round-trip "O" format keeps full precision and the UTC marker for InitializeAsync to
        // parse back.
        command.Parameters.AddWithValue("$ts", now.ToString("O"));
        command.Parameters.AddWithValue("$title", title);
        command.Parameters.AddWithValue("$message", message);
        command.Parameters.AddWithValue("$severity", (int)severity);

        // last_insert_rowid() runs on the same connection as the insert, so the cached item gets
        // its row's id.
        var id = Convert.ToInt64(await command.ExecuteScalarAsync());
        _notifications.Insert(0, new AppNotificationItem
        {
            Id = id,
            TimestampUtc = now,
            Title = title,
            Message = message,
            Severity = severity,
            IsRead = false
        });
        // With 60 cached items, inserting one makes 61, and RemoveRange(60, 1) drops the oldest.
        if (_notifications.Count > 60)
        {
            _notifications.RemoveRange(60, _notifications.Count - 60);
        }
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task MarkAllReadAsync()
    {
        await _db.InitializeSchemaAsync();
        await using var connection = new SqliteConnection(_db.ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE notifications SET is_read = 1 WHERE is_read = 0;";
        await command.ExecuteNonQueryAsync();

        // Marks the existing cached objects in place, so items callers already hold also read as
        // read.
        foreach (var item in _notifications)
        {
            item.IsRead = true;
        }
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task ClearAsync()
    {
        await _db.InitializeSchemaAsync();
        await using var connection = new SqliteConnection(_db.ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM notifications;";
        await command.ExecuteNonQueryAsync();

        _notifications.Clear();
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }
}

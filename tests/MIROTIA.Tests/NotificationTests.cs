using MIROTIA.Core.Enums;
using MIROTIA.Core.Models;
using MIROTIA.Infrastructure.Database;
using MIROTIA.Infrastructure.Repositories;

namespace MIROTIA.Tests;

public class NotificationTests
{
    [Fact]
    public async Task NoticesComeBackNewestFirstAndAreMarkedReadAndCleared()
    {
        using var dir = new TempDir();
        // Both services share one database and settings file, so the second reads what the first
        // wrote.
        var db = new SqliteDatabase(dir.File("mirotia.db"));
        var settings = new JsonSettingsService(dir.File("settings.json"));
        var service = new SqliteNotificationService(db, settings);
        await service.InitializeAsync();

        await service.AddAsync("Scan", "first");
        await service.AddAsync("Clean", "second", NotificationSeverity.Success);
        var reloaded = new SqliteNotificationService(db, settings);
        await reloaded.InitializeAsync();
        // Newest notices come first.
        Assert.Equal(["second", "first"], reloaded.Notifications.Select(n => n.Message));
        Assert.Equal(NotificationSeverity.Success, reloaded.Notifications[0].Severity);
        Assert.Equal(2, reloaded.UnreadCount);

        await service.MarkAllReadAsync();
        // InitializeAsync reloads from the database, so changes made by the other instance appear.
        await reloaded.InitializeAsync();
        Assert.Equal(0, reloaded.UnreadCount);

        await service.ClearAsync();
        await reloaded.InitializeAsync();
        Assert.Empty(reloaded.Notifications);
    }

    [Fact]
    public async Task NothingIsStoredWhileNotificationsAreOff()
    {
        using var dir = new TempDir();
        var db = new SqliteDatabase(dir.File("mirotia.db"));
        var settings = new JsonSettingsService(dir.File("settings.json"));
        // Notifications are switched off before the service is built.
        await settings.SaveAsync(new MirotiaSettings { NotificationsEnabled = false });
        var service = new SqliteNotificationService(db, settings);
        var raised = false;
        service.NotificationsChanged += (_, _) => raised = true;

        // Adding while off raises no event and stores nothing, even after a reload.
        await service.AddAsync("Scan", "ignored");
        Assert.False(raised);

        await service.InitializeAsync();
        Assert.Empty(service.Notifications);
    }
}

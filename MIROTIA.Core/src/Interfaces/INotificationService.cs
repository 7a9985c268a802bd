/*
 * Describes an in-app notification list with an unread count and a change event, plus async calls
 * to add an item, mark every item read or clear the list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MIROTIA.Core.Enums;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface INotificationService
{
    IReadOnlyList<AppNotificationItem> Notifications { get; }
    int UnreadCount { get; }

    event System.EventHandler? NotificationsChanged;

    Task InitializeAsync();
    Task AddAsync(string title, string message, NotificationSeverity severity = NotificationSeverity.Info);
    Task MarkAllReadAsync();
    Task ClearAsync();
}

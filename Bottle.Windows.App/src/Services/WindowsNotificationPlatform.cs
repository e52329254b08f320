/*
 * Turns background notification records and semantic push actions into Windows app toasts, or
 * removes toasts already shown. Both Apply overloads follow the same path. A removal case deletes
 * the toast whose tag equals the notification id. Any other case builds a toast, tags it with that
 * id and shows it through the default manager, so a later removal can find it by the same id.
 * Register and Unregister only forward to that manager.
 */
using Microsoft.UI.Dispatching;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.State;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.ApplicationModel.Background;
using Windows.Security.Credentials;

namespace Bottle.Windows.App.Services;

public sealed class WindowsNotificationPlatform
{
    private readonly AppNotificationManager _manager = AppNotificationManager.Default;

    public void Register() => _manager.Register();
    public void Unregister() => _manager.Unregister();

    public void Apply(BackgroundNotification notification, DateTimeOffset now, bool audible = true)
    {
        // Validation runs before the status check, so withdrawn notifications are checked against
        // the contract and the current time as well.
        BackgroundNotificationContract.Validate(notification, now);
        if (notification.Status == "withdrawn")
        {
            _manager.RemoveByTagAsync(notification.Id);
            return;
        }
        var builder = new AppNotificationBuilder()
            .AddText(notification.Presentation.Title)
            .AddText(notification.Presentation.Body)
            .AddArgument("notificationId", notification.Id);
        if (!audible) builder.MuteAudio();
        var toast = builder.BuildNotification();
        // The tag is the notification id, which is the key a later withdrawal passes to
        // RemoveByTagAsync.
        toast.Tag = notification.Id;
        _manager.Show(toast);
    }
    public void Apply(SemanticPushAction action, bool audible = true)
    {
        // Cache-only actions update nothing on screen.
        if (action.Kind == SemanticPushActionKind.CacheOnly) return;
        if (action.Kind == SemanticPushActionKind.Remove)
        {
            _manager.RemoveByTagAsync(action.NotificationId);
            return;
        }
        // Push actions carry no presentation text, so a fixed title and body are shown; only the
        // notificationId argument identifies which update it is.
        var builder = new AppNotificationBuilder()
            .AddText("Bottle")
            .AddText("Open Bottle to view the update.")
            .AddArgument("notificationId", action.NotificationId);
        if (!audible) builder.MuteAudio();
        var toast = builder.BuildNotification();
        toast.Tag = action.NotificationId;
        _manager.Show(toast);
    }
}

// Stand-in: registers the messaging and directory areas: SMS and notes, internal chat, contacts,
// people and profile, notifications, push delivery and cache sync.
namespace BottleServer;

internal static class Messaging
{
    public static void Register(WebApplication app, StandInState state, Dictionary<string, LockedHandler> handlers)
    {
        Sms.Register(handlers);
        Chat.Register(handlers);
        Contacts.Register(handlers);
        People.Register(handlers);
        Notifications.Register(handlers, state);
        Push.Register(handlers);
        Push.MapWorker(app, state);
        CacheSync.Register(handlers, state);
    }
}

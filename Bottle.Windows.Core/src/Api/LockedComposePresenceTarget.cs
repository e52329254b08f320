/*
 * Identifies what a compose-presence lease covers: context, account and client instance.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedComposePresenceTarget(string ContextType, string ContextId, string AccountId, string ClientInstanceId);

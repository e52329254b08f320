/*
 * Bundles a thread with its initial message; either ETag may be null.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedChatThreadCreation(
    LockedChatThread Thread,
    LockedChatMessage InitialMessage,
    string? ThreadETag,
    string? InitialMessageETag);

namespace Bottle.Windows.Core.Api;

/// <summary>
/// The conversation rows shown for the current scope and the cursor of newer rows.
/// </summary>
public sealed record ConversationActivityPage(IReadOnlyList<LockedActivityConversation> Conversations, string? NewerCursor);

/// <summary>
/// The activity items shown for the open conversation and the cursor of older items.
/// </summary>
public sealed record ConversationResponsePage(IReadOnlyList<LockedActivityItem> Items, string? OlderCursor);

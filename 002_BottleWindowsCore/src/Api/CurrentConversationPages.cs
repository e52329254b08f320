namespace Bottle.Windows.Core.Api;

/// <summary>
/// One account a conversation list can be scoped to. A null ScopeAccountId is the
/// all-conversations scope.
/// </summary>
public sealed record ConversationAccountChoice(string AccountId, string? ScopeAccountId, string Address, string Provider);

/// <summary>
/// The accounts of one listing snapshot: every page of a listing must carry the same AccountsAsOf,
/// and NextPageToken is null on the last page.
/// </summary>
public sealed record CurrentAccounts(
    string AccountsAsOf,
    string Revision,
    string? NextPageToken,
    IReadOnlyList<ConversationAccountChoice> Accounts);

/// <summary>
/// The conversation rows shown for the current scope and the cursor of newer rows.
/// </summary>
public sealed record ConversationActivityPage(IReadOnlyList<LockedActivityConversation> Conversations, string? NewerCursor);

/// <summary>
/// The activity items shown for the open conversation and the cursor of older items.
/// </summary>
public sealed record ConversationResponsePage(IReadOnlyList<LockedActivityItem> Items, string? OlderCursor);

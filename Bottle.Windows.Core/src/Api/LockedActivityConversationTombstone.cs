namespace Bottle.Windows.Core.Api;

/// <summary>Durable native deletion suppression for one conversation scope.</summary>
public sealed record LockedActivityConversationTombstone(
    string ActivityConversationProjectionId,
    string ContactConversationId,
    string Revision,
    string ScopeKind,
    string CommunicationAccountId,
    string DeletedThroughPosition,
    DateTimeOffset DeletedAt);

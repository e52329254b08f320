using Bottle.Windows.Core.Api;

namespace Bottle.Windows.Core.State;

/// <summary>One affirmative authority withdrawal; it contains no cached activity payload.</summary>
public sealed record ConversationCacheWithdrawal(
    string ResourceType,
    string ResourceId,
    string Revision,
    string AccountId,
    string? ProjectionId = null);

/// <summary>One cache page and its cache-local revision context.</summary>
public sealed record ConversationDiskPage(
    LockedActivityPage<LockedActivityItem> Page,
    ConversationCacheWindow Window);

/// <summary>Conversation-cache scope drifted before a persistence step could use it.</summary>
public sealed class ConversationCacheScopeException : Exception
{
    /// <summary>Creates a scope drift exception.</summary>
    public ConversationCacheScopeException()
        : base("Conversation cache authority changed.")
    {
    }
}

/// <summary>Persistent storage reached the conversation-cache reserve.</summary>
public sealed class ConversationCacheCapacityException : Exception
{
    /// <summary>Creates a capacity exception for conversation-cache admission.</summary>
    public ConversationCacheCapacityException()
        : base("Conversation cache storage reserve reached.")
    {
    }
}

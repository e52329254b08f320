using System.Data.Common;
using Bottle.Windows.Core.Api;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache : IAsyncDisposable
{
    private sealed record LocalBoundary(
        string Namespace,
        string Conversation,
        string Purpose,
        string RangeId,
        long Time,
        string Id,
        string Direction);

    private sealed record SharedPart(
        string UnitId,
        string Position,
        int Index,
        bool Last,
        string Sha,
        IReadOnlyList<SharedEffect> Effects);

    private sealed record SharedEffect(
        string EventId,
        string Position,
        string Kind,
        string Type,
        string Id,
        string? Representation,
        string? Revision,
        string? Schema,
        string? Published,
        string? Target,
        string? Reason);

    public async Task<ConversationCacheLease?> BeginAuthorityAsync(
        string authority,
        ConversationCacheOwner owner,
        Func<bool> currentOwner,
        Func<bool>? currentOperation = null)
    {
        // Rejects any authority whose length is not exactly 64, or a call whose owner check fails,
        // and does so before the store is opened.
        if (authority.Length is not (64 and > 0)
            || !currentOwner())
            throw new ConversationCacheScopeException();
        Open();
        // A change of owner or authority, compared ordinally so case differences count, bumps the
        // shared epoch; leases issued earlier keep the old epoch value, while repeat calls for the
        // same pair reuse it.
        if (_currentOwner != owner
            || !StringComparer.Ordinal.Equals(_currentAuthority, authority))
            Interlocked.Increment(ref _currentEpoch);
        _currentOwner = owner;
        _currentAuthority = authority;
        // Stored after the epoch step so later checks use the newest owner callback.
        _currentOwnerCheck = currentOwner;
        var negative = CurrentNegativeWitness(owner.Namespace, authority);
        // The lease stays current only while both checks pass; a missing operation check counts as
        // true.
        var lease = new ConversationCacheLease(
            owner, null, _currentEpoch, authority,
            () => currentOwner() && (currentOperation?.Invoke() ?? true),
            negative.Digest, negative.Known);
        Require(lease);
        // Adds no real waiting, so the method completes synchronously.
        await Task.CompletedTask;
        return lease;
    }
}

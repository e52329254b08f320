/*
 * Immutable records for a channel thread snapshot, which keeps separate revisions for the thread,
 * its read state and its workflow, alongside the raw JSON representation.
 */
using System.Text.Json;

namespace Bottle.Windows.Core.Api;

public sealed record LockedChannelThreadSnapshot(
    string ChannelThreadId,
    ulong Revision,
    string Channel,
    string CommunicationAccountId,
    string ContactConversationId,
    LockedThreadReadState ReadState,
    ulong ReadStateRevision,
    LockedThreadWorkflowState WorkflowState,
    ulong WorkflowRevision,
    bool Pinned,
    string? AssigneeUserId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    JsonElement Representation);

/// <summary>
/// Pairs a snapshot with its ETag string.
/// </summary>
public sealed record LockedChannelThreadVersion(LockedChannelThreadSnapshot Thread, string ETag);

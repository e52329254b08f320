/*
 * Immutable records carry shared-sync state: progress tokens, a baseline intent, a published
 * resource reference with its resolved JSON payload, and withdrawal notices. The progress and
 * resolved-value records override ToString so their tokens and payloads stay out of logs and the
 * debugger. A withdrawal notice is checked against a locked chat row and thread id.
 */
using System.Text.Json;

namespace Bottle.Windows.Core.State;

public sealed record SharedSyncProgress(
                    string ClientId,
                    string ScopeId,
                    string RepresentationVersion,
                    string Position,
                    string CheckpointToken,
                    string ContinuationToken,
                    string BaselineKey,
                    string BaselineRequestSha256,
                    string AckKey,
                    string AckPosition,
                    string AckToken,
                    string? CheckpointAuthorizationRevision = null)
{
    public override string ToString() => "SharedSyncProgress { protected tokens omitted }";
}
public sealed record SharedSyncBaselineIntent(string Key, string RequestSha256);
public sealed record SharedSyncReference(
                    string ResourceType,
                    string ResourceId,
                    string RepresentationId,
                    string Revision,
                    string PayloadSchema,
                    string PublishedPosition);
public sealed record SharedSyncResolvedValue(SharedSyncReference Reference, JsonElement Value)
{
    public override string ToString() => "SharedSyncResolvedValue { protected payload omitted }";
}

public sealed record SharedSyncWithdrawalNotice(
                    string OwnerFingerprint,
                    string ResourceType,
                    string ResourceId,
                    string ProjectionId,
                    string TargetKind = "resource",
                    long LocalInvalidationEpoch = 0,
                    string? ScopeAccountId = null)
{
    /// <summary>
    /// Matches only internal_chat_message notices whose target is "message" or "resource" and whose
    /// resource id and thread id both equal the row's.
    /// </summary>
    public bool TargetsChatHint(Api.LockedChatMessage row, string threadId) =>
        TargetKind is "message" or "resource" &&
        ResourceType == "internal_chat_message" &&
        row.MessageId == ResourceId &&
        row.ThreadId == threadId;
    /// <summary>
    /// A "resource" target satisfies the hint check but does not withdraw the message.
    /// </summary>
    public bool WithdrawsChatMessage(Api.LockedChatMessage row, string threadId) =>
        TargetKind == "message" && TargetsChatHint(row, threadId);
    /// <summary>
    /// With an epoch of 5, a paint at 5 or 7 gives true, and a paint at 4 gives false. A null paint
    /// means nothing was painted and gives false.
    /// </summary>
    public bool PredatesPaint(long? paintEpoch) =>
        paintEpoch is { } painted && painted >= LocalInvalidationEpoch;}

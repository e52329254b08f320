/*
 * Reads a Bottle Realtime server-sent-event stream from an operation response, splits it into
 * records at each pair of adjacent LF bytes, and turns each record into a validated frame.
 * ReadAllAsync does the byte framing and size limit, then hands each record, minus its two
 * trailing LFs, to DecodeRecord. DecodeRecord checks UTF-8, the id/event/data line shape, a closed
 * canonical JSON envelope, the frame's organization and revision against the context, and the
 * payload fields for its type. Any breach throws instead of skipping the record; a lone-colon
 * keepalive yields nothing.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Bottle.Windows.Core.State;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.Api;

public sealed class LockedRealtimeEventStream : IAsyncDisposable {
    private readonly LockedOperationResponse _response;
    private readonly LockedOrganizationContext _context;
    /// <summary>
    /// Upper bound on one raw record, counted with its two terminating LFs.
    /// </summary>
    private readonly int _maxBytes;
    internal LockedRealtimeEventStream(LockedOperationResponse response, LockedOrganizationContext context, string cacheGenerationId, int maxBytes) { _response = response; _context = context; _maxBytes = maxBytes; }
    public async IAsyncEnumerable<LockedRealtimeFrame> ReadAllAsync([EnumeratorCancellation]CancellationToken cancellationToken) {
        var buffer = new byte[4096]; using var record = new MemoryStream(); var previousByte = -1;
        // The finally block zeroes the read buffer however enumeration ends: completion, an
        // exception, or the consumer disposing the enumerator early.
        try {
            for (;;) {
                var read = await _response.Stream.ReadAsync(buffer, cancellationToken);
                // A read of zero means end of stream; ending between records is a normal stop,
                // ending mid-record is a violation.
                if (read == 0) { if (record.Length != 0) throw new ContractViolationException("Realtime stream ended with an incomplete record."); yield break; }
                for (var i=0;i<read;i++) {
                    var value = buffer[i]; if (value == 13) throw new ContractViolationException("Realtime SSE requires LF line endings.");
                    // The limit is checked after every byte, so an oversized record fails before
                    // its terminator arrives.
                    record.WriteByte(value); if (record.Length > _maxBytes) throw new ContractViolationException("Realtime frame is too large.");
                    // previousByte holds the previous byte, so this fires on the second of two adjacent
                    // LFs.
                    if (previousByte == '\n' && value == '\n') {
                        // Resetting previousByte means a third LF starts the next record instead
                        // of closing an empty one. For example, ":\n\n" becomes the
                        // two-byte-shorter ":" keepalive.
                        var completed = record.ToArray(); record.SetLength(0); previousByte = -1;
                        var frame = DecodeRecord(completed.AsSpan(0, completed.Length-2), _context); if (frame is not null) yield return frame;
                    } else previousByte = value;
                }
            }
        } finally { Array.Clear(buffer); }
    }
    /// <summary>Decodes exactly one three-field Bottle Realtime record; a lone colon is a comment-only keepalive.</summary>
    public static LockedRealtimeFrame? DecodeRecord(ReadOnlySpan<byte> bytes, LockedOrganizationContext context) {
        if (bytes.SequenceEqual(":"u8)) return null;
        // The decoder throws on invalid bytes, and that error is rethrown as a contract violation.
        string text; try { text = new UTF8Encoding(false, true).GetString(bytes); } catch (DecoderFallbackException) { throw new ContractViolationException("Realtime SSE is not valid UTF-8."); }
        // Splitting on LF must give exactly three lines. An extra blank line or a missing field
        // fails here, as does any record over 16384 bytes, whatever _maxBytes is.
        var lines = text.Split('\n'); if (bytes.Length > 16384 || text.Contains('\r') || lines.Length != 3 || !lines[0].StartsWith("id:", StringComparison.Ordinal) || !lines[1].StartsWith("event:", StringComparison.Ordinal) || !lines[2].StartsWith("data:", StringComparison.Ordinal)) throw new ContractViolationException("Realtime SSE record shape is invalid.");
        // The data line's text after "data:" is parsed as-is, with no leading space stripped.
        var json = lines[2][5..]; using var document = JsonDocument.Parse(json); var root = document.RootElement;
        // The count check catches duplicate property names that the set comparison would merge.
        // The raw JSON must also equal its canonical encoding byte for byte.
        if (root.EnumerateObject().Count() != 8 || !root.EnumerateObject().Select(x=>x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(new[]{"schema","type","organizationId","authorizationRevision","eventId","sequence","occurredAt","payload"}) || !LockedCanonicalJson.Encode(root).AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(json))) throw new ContractViolationException("Realtime envelope is not the closed canonical representation.");
        var organization = LockedRealtimeSyncService.Text(root,"organizationId"); var revision = LockedRealtimeSyncService.Text(root,"authorizationRevision"); var type = LockedRealtimeSyncService.Text(root,"type"); var schema = LockedRealtimeSyncService.Text(root,"schema");
        var payload = root.GetProperty("payload"); ValidatePayloadShape(type,payload);
        // A scope revocation for a non-receiver scope may carry a revision newer than the
        // context's, since it announces the revision that revoked access.
        var revokedAhead = type=="authorization.scope_revoked" && payload.GetProperty("scopeKind").GetString()!="receiver" && ulong.TryParse(revision,out var revoked) && revoked>context.AuthorizationRevision;
        // Because && binds tighter than ||, an organization mismatch always fails, while a
        // revision mismatch fails only when the frame is not such a revocation.
        if (organization!=context.OrganizationId || revision!=context.AuthorizationRevision.ToString() && !revokedAhead) throw new SessionGateException("Realtime frame authority changed.");
        var expectedSchema = type switch { "server.ready"=>"server_ready.v1", "server.heartbeat"=>"server_heartbeat.v1", "sync.catchup_required"=>"sync_catchup_required.v1", "sync.resync_required"=>"sync_resync_required.v1", "authorization.scope_revoked"=>"authorization_scope_revoked.v1", "server.draining"=>"server_draining.v1", "protocol.error"=>"protocol_error.v1", "resource.changed"=>"resource_changed.v1", "notification.created"=>"notification_created.v1", "compose_presence.updated"=>"compose_presence_updated.v1", _=>throw new ContractViolationException("Unknown realtime frame type.") };
        // The sequence must be an unsigned 64-bit number with no leading zero ("0" itself passes,
        // "07" fails). The JSON type and eventId must exactly match the text after "event:" and
        // "id:", so a space after those colons breaks the match.
        var sequence = LockedRealtimeSyncService.Text(root,"sequence"); var eventId = LockedRealtimeSyncService.Text(root,"eventId"); if (!ulong.TryParse(sequence,out var parsed) || sequence.Length>1 && sequence[0]=='0' || type!=lines[1][6..] || eventId!=lines[0][3..] || schema!=expectedSchema) throw new ContractViolationException("Realtime SSE identity or schema correlation failed.");
        // Clone detaches the payload from the JsonDocument, which is disposed when this method
        // returns.
        return new(schema,type,organization,revision,eventId,sequence,root.GetProperty("occurredAt").GetDateTimeOffset(),payload.Clone(),LockedCanonicalJson.Digest(root));
    }
    /// <summary>
    /// Disposing the stream releases the response and its underlying stream.
    /// </summary>
    public ValueTask DisposeAsync() => _response.DisposeAsync();
    private static void ValidatePayloadShape(string type, JsonElement payload) {
        // Some types have two field sets, chosen by a discriminator field. A server.ready with
        // resumeState "current" adds cacheCommitId and cacheSha256. An upsert resource.changed
        // carries resourceRevision, other change kinds carry deletedRevision. A rate_limited
        // protocol.error adds retryAfterSeconds.
        var expected = type switch {
            "server.ready" => payload.GetProperty("resumeState").GetString()=="current" ? new[]{"connectionId","protocol","cacheGenerationId","currentSequence","currentPosition","cacheCommitId","cacheSha256","metadataLeaseExpiresAt","heartbeatIntervalSeconds","resumeState"} : new[]{"connectionId","protocol","cacheGenerationId","currentSequence","currentPosition","metadataLeaseExpiresAt","heartbeatIntervalSeconds","resumeState"},
            "server.heartbeat" => new[]{"heartbeatId","sentAt","acknowledgementDeadlineAt"}, "sync.catchup_required" => new[]{"binding","manifestPath"}, "sync.resync_required" => new[]{"reason","purgeTarget","replacementCacheGenerationId","restartFrom"}, "authorization.scope_revoked" => new[]{"scopeKind","scopeId","purgeRequired","purgeTarget","closeConnection"}, "server.draining" => new[]{"reconnectAfterSeconds","connectionDeadlineAt"}, "notification.created" => new[]{"notificationId","notificationRevision"}, "compose_presence.updated" => new[]{"changeKind","leaseId","target","userId","expiresAt"},
            "resource.changed" => payload.GetProperty("changeKind").GetString()=="upsert" ? new[]{"changeKind","previousPosition","position","cacheGenerationId","resourceType","resourceKey","resourceId","resourceRevision","priorCacheCommitId","priorCacheSha256","resultingCacheCommitId","resultingCacheSha256"} : new[]{"changeKind","previousPosition","position","cacheGenerationId","resourceType","resourceKey","resourceId","deletedRevision","priorCacheCommitId","priorCacheSha256","resultingCacheCommitId","resultingCacheSha256"},
            "protocol.error" => payload.GetProperty("code").GetString()=="rate_limited" ? new[]{"code","retryable","closeConnection","retryAfterSeconds"} : new[]{"code","retryable","closeConnection"}, _ => throw new ContractViolationException("Unknown realtime payload type.")};
        // As with the envelope, comparing the count as well as the name set rejects duplicate
        // payload properties.
        if (payload.EnumerateObject().Count() != expected.Length || !payload.EnumerateObject().Select(x=>x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(expected)) throw new ContractViolationException("Realtime payload shape is not closed.");
    }
}

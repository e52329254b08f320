/*
 * Immutable record shapes for template and signature writes and deletion tombstones;
 * DeletedRevision is held as a string beside two timestamps.
 */
using System.Text.Json;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

public sealed record LockedTemplateWrite(string Channel, string Name, string? Subject, LockedTemplateBody Body);
public sealed record LockedSignatureWrite(string Name, LockedSignatureBody Body);
public sealed record LockedDeletionTombstone(string ResourceType, string ResourceId, string DeletedRevision, DateTimeOffset DeletedAt, DateTimeOffset ExpiresAt);

/*
 * Immutable record with value equality, holding a deleted resource's type, id, revision, deletion
 * time and expiry time.
 */
using System;

namespace Bottle.Windows.Core.Api;

public sealed record LockedAttachmentUploadTombstone(
    string ResourceType,
    string ResourceId,
    string DeletedRevision,
    DateTimeOffset DeletedAt,
    DateTimeOffset ExpiresAt);

/*
 * Immutable record bundling a communication with its acceptance time, a replay flag and an
 * optional ETag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed record LockedSmsAcceptance(
    LockedSmsCommunication Communication,
    DateTimeOffset AcceptedAt,
    bool Replayed,
    string? ETag);

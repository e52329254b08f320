/*
 * Immutable record types carrying an email draft's intent, the create request built from it,
 * recipient details with optional contact links, and an id and revision selection.
 */
namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailDraftIntent(string Kind, string SourceCommunicationId);
public sealed record LockedEmailDraftCreate(LockedEmailDraftIntent Intent, string SendingIdentityId);
public sealed record LockedEmailDraftRecipient(string Kind, string Role, string? ContactId,
    string? ContactEndpointId, string? Address, string? DisplayName);
public sealed record LockedEmailDraftSelection(string Id, string Revision);

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The inbound email a Contact can be associated with or created from: the communication, its
/// sender endpoint at the association revision the server reported, and the sender's address.
/// </summary>
public sealed record ContactAssociationTarget(
    string CommunicationId,
    string EndpointId,
    long ExpectedAssociationRevision,
    string NormalizedEmail,
    string DisplayEmail);

/// <summary>
/// A pending association of one target with an existing Contact; the key is reused on retry for
/// as long as the revision and Contact stay the same.
/// </summary>
public sealed record ContactAssociationMutationIntent(
    long ExpectedAssociationRevision,
    string ContactId,
    string IdempotencyKey);

/// <summary>
/// A pending Contact creation for one target; the exact input is kept so a retry sends the same
/// request under the same key.
/// </summary>
public sealed record ContactCreateMutationIntent(
    long ExpectedAssociationRevision,
    CreateCommunicationContactInput Contact,
    string IdempotencyKey);

/*
 * Describes a thread digest result as it moves through JSON: identifying IDs, a state string,
 * source, window and digest copy, and optional suggestions, questions, commitments, anchors,
 * version strings, failure details and timestamps. The attributes bind each property to its
 * camelCase JSON key for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// The first eight parameters have no default, and the rest default to null, so JSON that omits
/// those keys yields null. State and the version fields are plain strings, so any value passes
/// through unchecked. Record equality compares the list properties by reference, so two results
/// with the same list contents are not equal.
/// </summary>
public sealed record ThreadDigestResult(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("organizationId")] string OrganizationId,
    [property: JsonPropertyName("threadId")] string ThreadId,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("source")] ThreadDigestSource Source,
    [property: JsonPropertyName("window")] ThreadDigestWindow Window,
    [property: JsonPropertyName("digest")] ThreadDigestCopy Digest,
    [property: JsonPropertyName("workflowSuggestions")] ThreadDigestWorkflowSuggestions? WorkflowSuggestions = null,
    [property: JsonPropertyName("openQuestions")] IReadOnlyList<string>? OpenQuestions = null,
    [property: JsonPropertyName("commitments")] IReadOnlyList<ThreadDigestCommitment>? Commitments = null,
    [property: JsonPropertyName("provenanceAnchors")] IReadOnlyList<ThreadDigestProvenanceAnchor>? ProvenanceAnchors = null,
    [property: JsonPropertyName("policyVersion")] string? PolicyVersion = null,
    [property: JsonPropertyName("promptVersion")] string? PromptVersion = null,
    [property: JsonPropertyName("providerPolicyVersion")] string? ProviderPolicyVersion = null,
    [property: JsonPropertyName("modelVersion")] string? ModelVersion = null,
    [property: JsonPropertyName("safetyDisposition")] string? SafetyDisposition = null,
    [property: JsonPropertyName("failure")] ThreadDigestFailure? Failure = null,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset? GeneratedAt = null,
    [property: JsonPropertyName("staleAt")] DateTimeOffset? StaleAt = null,
    [property: JsonPropertyName("requestedAt")] DateTimeOffset? RequestedAt = null,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset? UpdatedAt = null,
    [property: JsonPropertyName("disclosure")] string? Disclosure = null,
    [property: JsonPropertyName("deletedArtifactIds")] IReadOnlyList<string>? DeletedArtifactIds = null);

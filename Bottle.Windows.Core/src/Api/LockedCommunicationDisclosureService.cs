/*
 * Requests disclosure of a communication's content, recording or transcript, and accepts the reply
 * only after validating it. The three public methods differ only in the kind, operation id, schema
 * and permission they pass to one shared method. That method checks permissions and input bounds,
 * then sends the request through the executor with the idempotency key as a header. The reply's
 * data envelope must hold exactly one property, named after the kind, and must echo the requested
 * communication id. HTTP failures, and timeouts not caused by the caller's token, become
 * OutcomeUnknown carrying the idempotency key instead of throwing.
 */
using System.Text.Json;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

public sealed record LockedCommunicationDisclosure(LockedDisclosureKind Kind, string CommunicationId, string Schema, JsonElement Representation);

public abstract record LockedDisclosureOutcome
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so an outcome is either
    /// Confirmed or OutcomeUnknown.
    /// </summary>
    private LockedDisclosureOutcome() { }

    public sealed record Confirmed(LockedCommunicationDisclosure Disclosure) : LockedDisclosureOutcome;
    public sealed record OutcomeUnknown(string IdempotencyKey) : LockedDisclosureOutcome;
}

public sealed class LockedCommunicationDisclosureService
{
    private LockedOperationExecutor executor;
    public LockedCommunicationDisclosureService(LockedOperationExecutor executor) { this.executor = executor; }

    public Task<LockedDisclosureOutcome> DiscloseCommunicationAsync(LockedOrganizationContext context, string communicationId, string idempotencyKey, CancellationToken cancellationToken)
        => DiscloseAsync(context, communicationId, idempotencyKey, LockedDisclosureKind.Communication, "communication.disclose", "communication_disclosure.v1", "communications_disclose_content", cancellationToken);
    public Task<LockedDisclosureOutcome> DiscloseRecordingAsync(LockedOrganizationContext context, string communicationId, string idempotencyKey, CancellationToken cancellationToken)
        => DiscloseAsync(context, communicationId, idempotencyKey, LockedDisclosureKind.Recording, "communication.recording.disclose", "recording_disclosure.v1", "communications_disclose_recording", cancellationToken);
    public Task<LockedDisclosureOutcome> DiscloseTranscriptAsync(LockedOrganizationContext context, string communicationId, string idempotencyKey, CancellationToken cancellationToken)
        => DiscloseAsync(context, communicationId, idempotencyKey, LockedDisclosureKind.Transcript, "communication.transcript.disclose", "transcript_disclosure.v1", "communications_disclose_transcript", cancellationToken);

    private async Task<LockedDisclosureOutcome> DiscloseAsync(LockedOrganizationContext context, string communicationId, string idempotencyKey, LockedDisclosureKind kind, string operationId, string schema, string permission, CancellationToken cancellationToken)
    {
        // This runs outside the try, so permission and input failures reach the caller directly
        // and are never turned into OutcomeUnknown.
        Require(context, communicationId, idempotencyKey, permission);
        try
        {
            using var response = await executor.ExecuteAsync(operationId, new LockedOperationRequest(new Dictionary<string, string>{["communicationId"] = communicationId}, null, new Dictionary<string, string>{["Idempotency-Key"]=idempotencyKey}, null), context, cancellationToken);
            using var document = LockedEmailReadAdapter.Open(response, schema);
            var envelope = LockedEmailReadAdapter.Data(document.RootElement);
            // Maps the kind to the property expected in the envelope; for example, Recording is
            // read from "recording".
            var name = kind switch { LockedDisclosureKind.Communication => "disclosure", LockedDisclosureKind.Recording => "recording", LockedDisclosureKind.Transcript => "transcript", _ => throw new ContractViolationException("Disclosure kind is invalid.") };
            // An envelope with no properties or with extras is rejected, even when the expected
            // property is present.
            if (envelope.EnumerateObject().Count() != 1) throw new ContractViolationException("Disclosure envelope is invalid.");
            var value = envelope.GetProperty(name);
            var outputId = LockedEmailReadAdapter.Text(value, "communicationId");
            // The comparison is ordinal, so an echoed "ABC" for a requested "abc" counts as a
            // changed identity and throws.
            if (!StringComparer.Ordinal.Equals(outputId, communicationId)) throw new ContractViolationException("Disclosure communication identity changed.");
            // Clone gives an element that does not depend on the document, which the using
            // declaration disposes when the method returns.
            return new LockedDisclosureOutcome.Confirmed(new LockedCommunicationDisclosure(kind, communicationId, schema, value.Clone()));
        }
        catch (HttpRequestException) { return new LockedDisclosureOutcome.OutcomeUnknown(idempotencyKey); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return new LockedDisclosureOutcome.OutcomeUnknown(idempotencyKey); }
    }

    private static void Require(LockedOrganizationContext context, string communicationId, string idempotencyKey, string disclosurePermission)
    {
        // Both the general read permission and the kind-specific disclosure permission must be
        // held.
        LockedEmailReadAdapter.RequirePermission(context, "communications_read");
        LockedEmailReadAdapter.RequirePermission(context, disclosurePermission);
        // Null, empty and whitespace-only ids are rejected, as is any id longer than 256
        // characters, such as one of 257.
        if (string.IsNullOrWhiteSpace(communicationId) || communicationId.Length > 256) throw new ContractViolationException("Communication identity is invalid.");
        if (string.IsNullOrWhiteSpace(idempotencyKey) || idempotencyKey.Length > 256) throw new ContractViolationException("Disclosure idempotency key is invalid.");
    }
}

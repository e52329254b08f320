/*
 * Describes a voice call as the JSON payload names it, and checks a decoded instance against the
 * organization and communication it was requested for. Validate runs three checks in order. First
 * come scope and the enumerated states. Then an available transcript must have a version and a
 * path. Finally, any transcript path must equal the one the route builder produces for this call's
 * revision and transcript version.
 */
namespace Bottle.Windows.Core.Contracts;
using System.Text.Json.Serialization;
public sealed record VoiceCallDetail(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("organizationId")] string OrganizationId,
	[property: JsonPropertyName("accountId")] string AccountId,
	[property: JsonPropertyName("threadId")] string ThreadId,
	[property: JsonPropertyName("contactConversationId")] string? ContactConversationId,
	[property: JsonPropertyName("direction")] string Direction,
	[property: JsonPropertyName("kind")] string Kind,
	[property: JsonPropertyName("deliveryState")] string DeliveryState,
	[property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt,
	[property: JsonPropertyName("revision")] long Revision,
	[property: JsonPropertyName("source")] VoiceSource Source,
	[property: JsonPropertyName("call")] VoiceCallState Call,
	[property: JsonPropertyName("recording")] VoiceContentState Recording,
	[property: JsonPropertyName("transcript")] VoiceContentState Transcript,
	[property: JsonPropertyName("association")] VoiceAssociation Association,
	[property: JsonPropertyName("retentionState")] string RetentionState);
public static class VoiceProductContract {
	public const string TranscriptDisclosureVersion=
		"call-transcript-disclosure.v1";
	public static void Validate(
		VoiceCallDetail value,string organizationId,string communicationId
	) {
		// This check fails on a mismatched id or organization, an empty account, thread or call
		// session id, any revision below 1, or any state word outside the listed sets.
		if(
			value.Id!=communicationId||value.OrganizationId!=organizationId||
			value.AccountId.Length==0||
			value.ThreadId.Length==0||value.Revision<1||
			value.Source.CallSessionId.Length==0||
			value.Source.Revision<1||
			value.Direction is not("inbound"or"outbound")||
			value.Recording.State is not(
				"absent"or"available"or"pending"or"failed"or
				"withheld"or"deleted"
			)||value.Transcript.State is not(
				"absent"or"available"or"pending"or"failed"or
				"withheld"or"deleted"
			)||value.RetentionState is not(
				"active"or"purge_pending"or"purged"
			)||value.Association.Revision<1
		)throw new ContractViolationException(
			"Voice call detail crossed scope or state.");
		// The transcript is accepted as available only when it carries a version of at least 1 and
		// a content path. Without this, the canonical-path check below would be skipped for a
		// missing path.
		if(
			value.Transcript.State=="available"&&
			(value.Transcript.Version is null or<1||
				value.Transcript.ContentPath is null)
		) throw new ContractViolationException(
			"Available transcript lacks an exact versioned source.");
		// This check runs whenever a path is present, whatever the transcript state. If the
		// version is missing, GetValueOrDefault passes 0 and the route builder throws
		// ArgumentOutOfRangeException instead of ContractViolationException.
		if(
			value.Transcript.ContentPath is not null&&
			value.Transcript.ContentPath!=
				Api.BottleApiRoutes.CommunicationTranscript(
					communicationId,value.Revision,
					value.Transcript.Version.GetValueOrDefault()
				))throw new ContractViolationException(
					"Transcript source path is not canonical.");
	}
}

/*
 * Checks thread-digest results against a versioned contract and declares the JSON records for
 * voice call sources and content. Live results go through ValidateProduct, which binds a result to
 * its Organization, thread and source revision, then calls ValidateState with product binding on.
 * Test fixtures go through ValidateFixture, which checks each declared state with product binding
 * off, so ready fixtures need only valid headline and currentState copy. Every failed rule throws
 * ContractViolationException and nothing is returned.
 */
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Contracts;
public static partial class ThreadDigestContract{
 /// <summary>
 /// Version must equal a fixture's contractVersion, and a product result's Disclosure must match
 /// this text exactly.
 /// </summary>
 public const string Version="thread-digest.v1";public const string Disclosure="AI-generated digest; review the authorized thread source.";
 /// <summary>
 /// Ordinal comparison makes state names case-sensitive; "deleted" is not a member, so a deleted
 /// digest can only appear as notGenerated.
 /// </summary>
 static readonly IReadOnlySet<string> States=new HashSet<string>(["notGenerated","generating","ready","stale","failed","unavailable"],StringComparer.Ordinal);
 public static void ValidateProduct(ThreadDigestResult value,string organizationId,string threadId,ThreadDigestSource priorSource=null){
  ValidateState(value,true);if(value.OrganizationId!=organizationId||value.ThreadId!=threadId||string.IsNullOrWhiteSpace(value.AccountId)
   ||value.Source is null||value.Source.Type!="emailThread"||value.Source.Id!=threadId||value.Source.Revision<1||!Sha256(value.Source.Sha256)||value.Window is null||value.Disclosure!=Disclosure
   ||!BoundedId(value.PolicyVersion)||!BoundedId(value.PromptVersion)||!BoundedId(value.ProviderPolicyVersion))throw new ContractViolationException("Thread digest crossed source or Organization scope.");
  // A newer source must not lower the revision, and a repeated revision must keep its hash; for
  // example, revision 3 after revision 4 fails.
  if(priorSource is not null&&(priorSource.Id!=value.Source.Id||value.Source.Revision<priorSource.Revision||
   (value.Source.Revision==priorSource.Revision&&value.Source.Sha256!=priorSource.Sha256)))throw new ContractViolationException("Thread digest source revision regressed or changed in place.");
 }
 public static void ValidateFixture(ReadOnlySpan<byte> json){using var document=System.Text.Json.JsonDocument.Parse(json.ToArray());var root=document.RootElement;
  // The fixture's contractVersion and route must match these literals before any state is read.
  if(root.GetProperty("contractVersion").GetString()!=Version||root.GetProperty("route").GetString()!="/api/v2/email-threads/:threadId/digest")throw new ContractViolationException("Thread digest fixture identity changed.");
  var states=root.GetProperty("states");string[] declared=["notGenerated","generating","ready","stale","failed","unavailable","deleted"];
  // SequenceEqual compares in order, so the fixture must declare all seven states in exactly this
  // order with no extras.
  if(!states.EnumerateObject().Select(item=>item.Name).SequenceEqual(declared))throw new ContractViolationException("Thread digest fixture state set changed.");
  // The range [..^1] takes every declared state except "deleted", and each decoded entry must
  // report its own key as its state.
  foreach(var name in declared[..^1]){var value=System.Text.Json.JsonSerializer.Deserialize<ThreadDigestResult>(states.GetProperty(name),CommunicationsJson.StrictOptions)??throw new ContractViolationException("Thread digest fixture state decoded to null.");
   ValidateState(value,false);if(value.State!=name)throw new ContractViolationException("Thread digest fixture state identity changed.");}
  var deleted=System.Text.Json.JsonSerializer.Deserialize<ThreadDigestResult>(states.GetProperty("deleted"),CommunicationsJson.StrictOptions)??throw new ContractViolationException("Deleted digest fixture decoded to null.");
  // The deleted entry must decode as notGenerated and carry at least one deleted artifact id.
  ValidateState(deleted,false);if(deleted.State!="notGenerated"||deleted.DeletedArtifactIds?.Count is null or<=0)throw new ContractViolationException("Deleted digest must project as notGenerated.");
 }
 static void ValidateState(ThreadDigestResult value,bool requireProductBinding){
  // DeletedArtifactIds is allowed only on notGenerated, must be non-empty, and each id must pass
  // BoundedId.
  if(!States.Contains(value.State)||value.Id is not null&&!BoundedId(value.Id)||
   value.DeletedArtifactIds is { } deleted&&(value.State!="notGenerated"||deleted.Count==0||deleted.Any(item=>!BoundedId(item))))throw new ContractViolationException("Thread digest lifecycle is invalid.");
  // notGenerated must carry no digest, and every other state must carry an id.
  if(value.State=="notGenerated"&&value.Digest is not null||value.State!="notGenerated"&&value.Id is null)throw new ContractViolationException("Thread digest identity does not match lifecycle.");
  if(value.State=="ready"){ValidateReady(value,requireProductBinding);}
  else if(value.Digest is not null||value.WorkflowSuggestions is not null||value.OpenQuestions?.Count>0||value.Commitments?.Count>0||value.ProvenanceAnchors?.Count>0)throw new ContractViolationException("Non-ready digest exposed derived content.");
  if(value.State is "failed" or "unavailable"&&(value.Failure is null||!Bounded(value.Failure.Code,200)))throw new ContractViolationException("Digest failure state lacks a bounded code.");
  // The window policy fixes Complete: complete-thread-v1 requires true, bounded-tail-v1 requires
  // false. Both sequences must be present, and a single-item window such as first 5, last 5 is
  // accepted.
  if(value.Window is { } window&&(window.PolicyVersion is not ("complete-thread-v1"or "bounded-tail-v1")||window.Complete!=(window.PolicyVersion=="complete-thread-v1")||
   window.ItemCount is < 1 or >200||window.InputUtf8Bytes is < 1 or >400000||
   window.FirstSequence is not { } first||window.LastSequence is not { } last||first<0||last<first))throw new ContractViolationException("Thread digest window binding is invalid.");
 }
 static void ValidateReady(ThreadDigestResult value,bool requireProductBinding){
  if(value.Digest is null||!Bounded(value.Digest.Headline,200)||!Bounded(value.Digest.CurrentState,320))throw new ContractViolationException("Ready digest copy is invalid.");
  // Without product binding a ready result needs only its copy, so fixtures skip the structured
  // checks below.
  if(!requireProductBinding)return;
  // Short-circuit order matters: the null and count checks on suggestions, questions and
  // commitments run before HasCompleteProvenance, which dereferences them without checking.
  var suggestions=value.WorkflowSuggestions;if(suggestions is null||suggestions.Status is not("open"or"waitingOnUs"or"waitingOnContact"or"resolved")||
   suggestions.NextAction is not null&&!Bounded(suggestions.NextAction,320)||value.OpenQuestions is not{Count:<=20}
   ||value.OpenQuestions.Any(item=>!Bounded(item,320))||value.Commitments is not{Count:<=20}
   ||value.Commitments.Any(item=>item.Party is not("bottleTeam"or"externalParty"or"unknown")||!Bounded(item.Action,320))
   ||value.ProvenanceAnchors is not{Count:>=1 and<=200}||value.ProvenanceAnchors.Any(item=>
    !BoundedId(item.SourcePartId)||item.StartByte<0||item.EndByte<=item.StartByte||item.Supports is not{Count:>0 and <=20}||item.Supports.Any(support=>!ValidSupportPointer(support,value)))||
   !HasCompleteProvenance(value)||!BoundedId(value.ModelVersion)||value.SafetyDisposition!="accepted")throw new ContractViolationException("Ready digest structured result is invalid.");
 }
 /// <summary>
 /// An anchor may support only a claim the result carries: the fixed copy pointers, the optional
 /// suggestion fields when present, and an existing open-question or commitment index.
 /// </summary>
 static bool ValidSupportPointer(string value,ThreadDigestResult result)=>value switch{
  "/digest/headline" or "/digest/currentState" or "/workflowSuggestions/status"=>true,
  "/workflowSuggestions/nextAction"=>result.WorkflowSuggestions?.NextAction is not null,
  "/workflowSuggestions/dueAt"=>result.WorkflowSuggestions?.DueAt is not null,
  _=>IndexedSupportPointer(value,"/openQuestions/",result.OpenQuestions?.Count??0)||IndexedSupportPointer(value,"/commitments/",result.Commitments?.Count??0)};
 /// <summary>
 /// Indexes must be plain decimal digits with no leading zero: "/openQuestions/0" passes,
 /// "/openQuestions/01" fails, and a value too large for int fails TryParse.
 /// </summary>
 static bool IndexedSupportPointer(string value,string prefix,int count){if(!value.StartsWith(prefix,StringComparison.Ordinal))return false;
  // With count 3, "/openQuestions/2" is accepted and "/openQuestions/3" is rejected.
  var suffix=value[prefix.Length..];return suffix.Length>0&&(suffix.Length==1||suffix[0]!='0')&&suffix.All(character=>character is >='0' and <='9')&&int.TryParse(suffix,out var index)&&index>=0&&index<count;}
 /// <summary>
 /// Together with ValidSupportPointer this makes anchors cover the claims exactly: every support
 /// names an existing claim, and every claim is supported by at least one anchor.
 /// </summary>
 static bool HasCompleteProvenance(ThreadDigestResult value){
  var supported=value.ProvenanceAnchors.SelectMany(anchor=>anchor.Supports).ToHashSet(StringComparer.Ordinal);
  var pointers=new List<string>{"/digest/headline","/digest/currentState","/workflowSuggestions/status"};
  if(value.WorkflowSuggestions.NextAction is not null)pointers.Add("/workflowSuggestions/nextAction");
  if(value.WorkflowSuggestions.DueAt!=null)pointers.Add("/workflowSuggestions/dueAt");
  // Indexes are formatted with the invariant culture so they match the plain-digit form
  // IndexedSupportPointer accepts.
  for(var index=0;index<value.OpenQuestions.Count;index++)pointers.Add("/openQuestions/"+index.ToString(System.Globalization.CultureInfo.InvariantCulture));
  for(var index=0;index<value.Commitments.Count;index++)pointers.Add("/commitments/"+index.ToString(System.Globalization.CultureInfo.InvariantCulture));
  return pointers.All(supported.Contains);
 }
 /// <summary>
 /// Limits count UTF-8 bytes, not characters: 100 copies of "é" use 200 bytes and pass a limit of
 /// 200 exactly.
 /// </summary>
 static bool Bounded(string value,int max)=>value is not null and not""&&System.Text.Encoding.UTF8.GetByteCount(value)<=max;
 /// <summary>
 /// char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII.
 /// </summary>
 static bool BoundedId(string value)=>Bounded(value,320)&&value.All(character=>char.IsLetterOrDigit(character)||character is '_'or'.'or'-'or':');
 /// <summary>
 /// Only lowercase hex is accepted, so a 64-character uppercase digest fails.
 /// </summary>
 static bool Sha256(string value)=>value.Length==64&&value.All(character=>character is >='0' and<='9'or>='a' and <='f');
}
/// <summary>
/// The JSON names are fixed by attribute; the answer time, end time and duration are nullable.
/// </summary>
public sealed record VoiceSource([property:JsonPropertyName("callSessionId")]string CallSessionId,[property:JsonPropertyName("revision")]long Revision);public sealed record VoiceCallState([property:JsonPropertyName("kind")]string Kind,
 [property:JsonPropertyName("state")]string State,[property:JsonPropertyName("startedAt")]DateTimeOffset StartedAt,[property:JsonPropertyName("answeredAt")]DateTimeOffset? AnsweredAt,
 [property:JsonPropertyName("endedAt")]DateTimeOffset? EndedAt,[property:JsonPropertyName("durationMs")]long? DurationMs,[property:JsonPropertyName("consentState")]string ConsentState);
/// <summary>
/// Version and DetectedLanguage default to null when a caller omits them.
/// </summary>
public sealed record VoiceContentState([property:JsonPropertyName("state")]string State,[property:JsonPropertyName("contentPath")]string ContentPath,
 [property:JsonPropertyName("version")]long? Version=null,[property:JsonPropertyName("detectedLanguage")]string DetectedLanguage=null);

/*
 * Pulls notification delivery changes for one enrolled receiver over HTTPS and hands them to
 * caller callbacks. SynchronizeAsync trades the refresh proof for a bearer token, optionally
 * fetches the unread badge, and then pages through changes. Each page is decoded, applied and only
 * then acknowledged, and its next cursor drives the following request. Request guards every call,
 * and the decode helpers with Exact reject any response whose keys differ from those expected.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Bottle.Windows.Core.Api;

public sealed class NotificationDeliveryWorker(HttpClient http,Func<NotificationWorkerAuthority?> readAuthority,Func<string,IReadOnlyList<NotificationDeliveryChange>,CancellationToken,Task> apply,Func<NotificationBadge,CancellationToken,Task>? applyBadge=null){
 /// <summary>
 /// Id takes 16 to 128 letters, digits, underscores or hyphens, and Proof takes exactly 43 of them.
 /// Revision takes 1 to 40 digits with no leading zero, so "0" and "007" fail.
 /// </summary>
 private static readonly Regex Id=new("^[A-Za-z0-9_-]{16,128}$",RegexOptions.CultureInvariant),Proof=new("^[A-Za-z0-9_-]{43}$",RegexOptions.CultureInvariant),Revision=new("^[1-9][0-9]{0,39}$",RegexOptions.CultureInvariant);
 private readonly SemaphoreSlim _gate=new(1,1);
 /// <summary>
 /// The gate is awaited outside the try, so a cancelled wait never releases a slot it did not take,
 /// and only one run proceeds at a time. A null authority returns without any progress report.
 /// After each network step the authority is read again and compared with the one captured at the
 /// start, and a change throws. A page is acknowledged only after apply returns. The seen set
 /// throws on a repeated cursor, so paging cannot cycle. A failure reports Failed with the current
 /// stage and its HResult, then rethrows. Emit swallows exceptions from the progress callback.
 /// </summary>
 public async Task SynchronizeAsync(CancellationToken cancellationToken,Action<NotificationWorkerStage,NotificationProgressOutcome,int?>? progress=null){await _gate.WaitAsync(cancellationToken);var stage=NotificationWorkerStage.Exchange;try{var authority=readAuthority();if(authority is null)return;Require(Id.IsMatch(authority.ReceiverId)&&Proof.IsMatch(authority.RefreshProof)&&authority.ExpiresAt>DateTimeOffset.UtcNow);var path="/api/v2/notification-receivers/"+authority.ReceiverId;Enter(NotificationWorkerStage.Exchange);using(var exchange=await Request(path+"/worker-sessions",HttpMethod.Post,"Bottle-Receiver-Refresh",authority.RefreshProof,null,"notification_worker_session.v2",cancellationToken)){var session=exchange.RootElement.GetProperty("data").GetProperty("workerSession");Require(session.GetProperty("receiverId").GetString()==authority.ReceiverId&&AcceptsAuthorizationRevision(session.GetProperty("authorizationRevision").GetString(),authority.AuthorizationRevision)&&session.GetProperty("expiresAt").GetDateTimeOffset()>DateTimeOffset.UtcNow);var access=session.GetProperty("accessToken").GetString();Require(Proof.IsMatch(access!));Emit(NotificationProgressOutcome.Completed);if(applyBadge is not null){Enter(NotificationWorkerStage.Badge);using var badgeResponse=await Request(path+"/badge",HttpMethod.Get,"Authorization","Bearer "+access,null,"notification_badge.v1",cancellationToken);var data=badgeResponse.RootElement.GetProperty("data");Exact(data,"badge");var badge=DecodeBadge(data.GetProperty("badge"),authority.ReceiverId);Require(readAuthority()==authority);await applyBadge(badge,cancellationToken);Emit(NotificationProgressOutcome.Completed);}string?cursor=null;var seen=new HashSet<string>(StringComparer.Ordinal);do{Enter(NotificationWorkerStage.Changes);using var response=await Request(path+"/delivery-changes?limit=50"+(cursor is null?"":"&cursor="+cursor),HttpMethod.Get,"Authorization","Bearer "+access,null,"notification_delivery_changes.v2",cancellationToken);var data=response.RootElement.GetProperty("data");Exact(data,"batchId","receiptProof","changes","nextCursor","expiresAt");Require(data.GetProperty("expiresAt").GetDateTimeOffset()>DateTimeOffset.UtcNow);var batch=data.GetProperty("batchId").GetString();var proof=data.GetProperty("receiptProof").GetString();Require(Id.IsMatch(batch!)&&Proof.IsMatch(proof!));var changes=data.GetProperty("changes").EnumerateArray().Select(DecodeChange).ToArray();Require(changes.Length<=50&&readAuthority()==authority);Emit(NotificationProgressOutcome.Completed);Enter(NotificationWorkerStage.LocalApply);await apply(authority.ReceiverId,changes,cancellationToken);Require(readAuthority()==authority);Emit(NotificationProgressOutcome.Completed);Enter(NotificationWorkerStage.Acknowledge);using var acknowledgment=await Request(path+"/delivery-acknowledgments",HttpMethod.Post,"Authorization","Bearer "+access,JsonSerializer.Serialize(new{batchId=batch,receiptProof=proof}),"notification_delivery_acknowledged.v2",cancellationToken);var acknowledged=acknowledgment.RootElement.GetProperty("data").GetProperty("acknowledgment");Require(acknowledged.GetProperty("receiverId").GetString()==authority.ReceiverId&&acknowledged.GetProperty("batchId").GetString()==batch);Emit(NotificationProgressOutcome.Completed);cursor=data.GetProperty("nextCursor").ValueKind==JsonValueKind.Null?null:data.GetProperty("nextCursor").GetString();if(cursor is not null)Require(Proof.IsMatch(cursor)&&seen.Add(cursor));}while(cursor is not null);}}catch(Exception ex){Emit(NotificationProgressOutcome.Failed,ex.HResult);throw;}finally{_gate.Release();}void Enter(NotificationWorkerStage value){stage=value;Emit(NotificationProgressOutcome.Started);}void Emit(NotificationProgressOutcome outcome,int?code=null){try{progress?.Invoke(stage,outcome,code);}catch{}}}
 /// <summary>
 /// unreadCount must be a whole number from 0 to 2^53−1, the largest integer a double holds
 /// exactly. A value of 2.5 fails TryGetInt64, and -1 fails the range check.
 /// </summary>
 public static NotificationBadge DecodeBadge(JsonElement value,string receiver){Exact(value,"receiverId","revision","unreadCount");var revision=value.GetProperty("revision").GetString();var count=value.GetProperty("unreadCount");Require(value.GetProperty("receiverId").GetString()==receiver&&Revision.IsMatch(revision!)&&count.ValueKind==JsonValueKind.Number&&count.TryGetInt64(out var raw)&&raw>=0&&raw<=9_007_199_254_740_991);return new NotificationBadge(receiver,revision!,count.GetInt64());}
 /// <summary>
 /// Both revisions must be "0" or up to 20 digits with no leading zero, which lets Newer compare
 /// them as numbers. With enrolled "7", current "12" is accepted and "6" is rejected, while "07"
 /// fails the pattern.
 /// </summary>
 public static bool AcceptsAuthorizationRevision(string? current,string enrolled)=>Regex.IsMatch(current!,"^(0|[1-9][0-9]{0,19})$",RegexOptions.CultureInvariant)&&Regex.IsMatch(enrolled,"^(0|[1-9][0-9]{0,19})$",RegexOptions.CultureInvariant)&&(current==enrolled||Newer(current,enrolled));
 /// <summary>
 /// A withdrawn change must have a null presentation and comes back with empty text, no audio and
 /// no references. Any state other than withdrawn or available throws.
 /// </summary>
 public static NotificationDeliveryChange DecodeChange(JsonElement value)
 {
  Exact(value,"notificationId","notificationRevision","state","presentation");
  var id=value.GetProperty("notificationId").GetString();
  var revision=value.GetProperty("notificationRevision").GetString();
  Require(Id.IsMatch(id!)&&Revision.IsMatch(revision!));
  var state=value.GetProperty("state").GetString();
  var presentation=value.GetProperty("presentation");
  if(state=="withdrawn"){Require(presentation.ValueKind==JsonValueKind.Null);return new NotificationDeliveryChange(id!,revision!,true,"","","",false,new Dictionary<string,string>());}
  Require(state=="available");
  // sender is added to the allowed key set only when it is present. A non-null sender is validated
  // but does not reach the returned change.
  var hasSender=presentation.TryGetProperty("sender",out var sender);
  Exact(presentation,hasSender?new[]{"title","body","target","attention","sender"}:new[]{"title","body","target","attention"});
  if(hasSender&&sender.ValueKind!=JsonValueKind.Null){Require(sender.ValueKind==JsonValueKind.Object);Exact(sender,["schema","canonicalId","displayName"]);Require(sender.GetProperty("schema").GetString()=="notification_sender.v1"&&Regex.IsMatch(sender.GetProperty("canonicalId").GetString()!,"^bottle_sender_[0-9a-f]{64}\\z"));var displayName=sender.GetProperty("displayName");Require(displayName.ValueKind==JsonValueKind.Null||displayName.ValueKind==JsonValueKind.String&&displayName.GetString()!.EnumerateRunes().Count() is >= 1 and <= 90);}
  // Lengths count runes, so an emoji made of a surrogate pair counts once. Titles need 1 to 120
  // runes, and bodies may have at most 320.
  var title=presentation.GetProperty("title").GetString()!;var body=presentation.GetProperty("body").GetString()!;var count=title.EnumerateRunes().Count();Require(count>=1&&count<=120&&body.EnumerateRunes().Count()<=320);
  var attention=presentation.GetProperty("attention");Exact(attention,["policyVersion","groupKey","audible"]);var groupValue=attention.GetProperty("groupKey").GetString()!;Require(attention.GetProperty("policyVersion").GetString()=="notification-attention.v1"&&Regex.IsMatch(groupValue,"^[0-9a-f]{64}$"));
  var target=presentation.GetProperty("target");
  // Each target kind fixes its exact set of keys, and an unknown kind throws. The returned map
  // keeps "kind" as an entry, and every other value must match Id.
  string[] fields=target.GetProperty("kind").GetString() switch{"communication"=>["kind","communicationId","channelThreadId"],"internal_chat"=>["kind","internalChatThreadId","internalChatMessageId"],"channel_thread"=>["kind","channelThreadId","contactConversationId"],_=>throw new InvalidDataException("Invalid notification target.")};Exact(target,fields);var references=fields.ToDictionary(field=>field,field=>target.GetProperty(field).GetString()!);Require(references.Where(pair=>pair.Key!="kind").All(pair=>Id.IsMatch(pair.Value)));
  return new NotificationDeliveryChange(id!,revision!,false,title,body,groupValue,attention.GetProperty("audible").GetBoolean(),references);
 }
 /// <summary>
 /// Without leading zeros, a longer string is the larger number, and equal lengths compare digit by
 /// digit. "10" beats "9" by length, and "12" beats "11" ordinally.
 /// </summary>
 public static bool Newer(string? left,string right)=>left!.Length==right.Length?StringComparer.Ordinal.Compare(left,right)>0:left!.Length>right.Length;
 /// <summary>
 /// The base address must be https, and each POST gets a fresh Idempotency-Key. A response whose
 /// request URI differs from the one sent, as after a followed redirect, is rejected, as is one
 /// without Cache-Control no-store. The body is read in 8 KiB chunks and refused once it would pass
 /// 1 MiB. The envelope's meta.schema must match the expected schema. The document is disposed if
 /// validation fails; otherwise the caller owns it.
 /// </summary>
 private async Task<JsonDocument> Request(string path,HttpMethod method,string header,string credential,string? body,string schema,CancellationToken cancellationToken){var origin=http.BaseAddress??throw new InvalidOperationException("Notification origin missing.");Require(origin.Scheme=="https");var uri=new Uri(origin,path);using var request=new HttpRequestMessage(method,uri);request.Headers.Add(header,credential);request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));if(method==HttpMethod.Post)request.Headers.Add("Idempotency-Key","notification_"+Guid.NewGuid().ToString("N"));if(body is not null)request.Content=new StringContent(body,Encoding.UTF8,"application/json");using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);Require(response.RequestMessage?.RequestUri==uri);response.EnsureSuccessStatusCode();Require(response.Headers.CacheControl?.NoStore==true);await using var stream=await response.Content.ReadAsStreamAsync(cancellationToken);using var bytes=new MemoryStream();var buffer=new byte[8192];int count;while((count=await stream.ReadAsync(buffer,cancellationToken))>0){Require(bytes.Length+count<=1_048_576);bytes.Write(buffer,0,count);}var document=JsonDocument.Parse(bytes.ToArray());try{Exact(document.RootElement,"success","data","meta");Require(document.RootElement.GetProperty("success").GetBoolean()&&document.RootElement.GetProperty("meta").GetProperty("schema").GetString()==schema);return document;}catch{document.Dispose();throw;}}
 /// <summary>
 /// Key order is ignored but duplicates are not. When expecting a and b, {"a":1,"a":2} has two
 /// names, yet the set {a} differs from {a, b}, so it fails.
 /// </summary>
 private static void Exact(JsonElement value,params string[] keys){var actual=value.EnumerateObject().Select(property=>property.Name).ToArray();Require(actual.Length==keys.Length&&actual.ToHashSet(StringComparer.Ordinal).SetEquals(keys));}
 private static void Require(bool condition){if(!condition)throw new InvalidDataException("Invalid notification delivery response.");}
}

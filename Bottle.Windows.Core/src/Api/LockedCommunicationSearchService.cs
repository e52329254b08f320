/*
 * Data shapes for communication search hits: the ranking, matched field, snippet, time, raw
 * activity JSON and the identifiers that locate the communication.
 */
using System.Text.Json;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;
public sealed record LockedCommunicationSearchTarget(string Channel, string ChannelThreadId, string CommunicationId, string ContactConversationId, string Kind);
public sealed record LockedCommunicationSearchResult(string ResultType,int Relevance,string MatchedField,string Snippet,DateTimeOffset OccurredAt,LockedCommunicationSearchTarget Target,JsonElement Activity);

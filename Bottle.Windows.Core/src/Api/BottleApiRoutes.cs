/*
 * Builds relative paths and query strings for the versioned product API. Identifiers placed in
 * path segments go through Segment, which rejects anything outside a narrow character set instead
 * of escaping it. Free text and cursors in query strings are percent-escaped. Nested routes reuse
 * their parent builder, so EmailThread, EmailDraft and BackgroundReceiver supply the base for
 * their child routes. RequireProductRoute is the guard a caller applies to a finished route.
 */
namespace Bottle.Windows.Core.Api;

public static class BottleApiRoutes {
	/// <summary>
	/// Any route accepted by RequireProductRoute must begin with this exact, case-sensitive prefix.
	/// </summary>
	public const string Prefix="/api/v2/";
	public const string Mailboxes="/api/v2/mailboxes";
	public const string Notifications="/api/v2/notifications";
	public const string NotificationCount="/api/v2/notifications/count";
	public const string NotificationPreferences="/api/v2/notification-preferences";
	public const string BackgroundReceivers="/api/v2/auth/native/background-receivers";
	public const string SmsConversations="/api/v2/conversations";
	public static string CommunicationsSearch(
		string query,string? cursor=null,int limit=25
	) {
		// The 500-character limit is checked on the untrimmed query, but the trimmed text is what
		// gets sent: for example "  boat " passes and is sent as query=boat. A limit outside 1 to
		// 100 is rejected.
		if(string.IsNullOrWhiteSpace(query)||query.Length>500||limit is<1 or>100)
			throw new ArgumentException("Invalid communications search query.");
		var path=$"/api/v2/communications/search?query={Query(query.Trim())}&limit={limit}";
		return cursor is null?path:path+"&cursor="+Query(cursor);
	}
	/// <summary>
	/// This uses the same escaping as Query. With no cursor, the bare collection path is returned
	/// with no trailing question mark.
	/// </summary>
	public static string ActivityConversations(string? cursor=null)=>
		cursor is null
			?"/api/v2/activity-conversations"
			:"/api/v2/activity-conversations?cursor="+
				Uri.EscapeDataString(cursor);
	public static string Activity(string conversationId,string? cursor=null) {
		var path="/api/v2/activity-conversations/"+Segment(conversationId)+"/activity";
		return cursor is null
			?path
			:path+"?cursor="+Uri.EscapeDataString(cursor);
	}
	public static string MarkRead(string conversationId)=>
		"/api/v2/activity-conversations/"+Segment(conversationId)+"/read";
	public static string MailboxThreads(string mailboxId)=>
		"/api/v2/mailboxes/"+Segment(mailboxId)+"/threads";
	public static string MailboxFolders(string mailboxId)=>
		"/api/v2/mailboxes/"+Segment(mailboxId)+"/folders";
	public static string EmailThread(string threadId)=>
		"/api/v2/email-threads/"+Segment(threadId);
	public static string EmailThreadMessages(string threadId)=>
		EmailThread(threadId)+"/messages";
	public static string EmailThreadRead(string threadId)=>
		EmailThread(threadId)+"/read";
	public static string EmailThreadWorkState(string threadId)=>
		EmailThread(threadId)+"/work-state";
	public static string EmailThreadFolder(string threadId)=>
		EmailThread(threadId)+"/folder";
	public static string EmailThreadInternalNotes(string threadId)=>
		EmailThread(threadId)+"/internal-notes";
	public static string EmailThreadPin(string threadId,string targetId)=>
		EmailThread(threadId)+"/pins/"+Segment(targetId);
	public static string EmailThreadDigest(string threadId)=>
		EmailThread(threadId)+"/digest";
	public static string MailboxFromIdentities(string mailboxId)=>
		"/api/v2/mailboxes/"+Segment(mailboxId)+"/from-identities";
	public static string EmailDraft(string draftId)=>
		"/api/v2/email-drafts/"+Segment(draftId);
	public static string DraftAttachments(string draftId)=>
		EmailDraft(draftId)+"/attachments";
	public static string DraftAttachment(string draftId,string attachmentId)=>
		DraftAttachments(draftId)+"/"+Segment(attachmentId);
	public static string FinalizeDraftAttachment(
		string draftId,string attachmentId
	)=>DraftAttachment(draftId,attachmentId)+"/finalize";
	public static string CommunicationContent(string communicationId)=>
		"/api/v2/communications/"+Segment(communicationId)+"/content";
	public static string CommunicationAssociation(string communicationId)=>
		"/api/v2/communications/"+Segment(communicationId)+"/association";
	public static string CommunicationContact(string communicationId)=>
		"/api/v2/communications/"+Segment(communicationId)+"/contact";
	public static string CommunicationCall(string communicationId)=>
		"/api/v2/communications/"+Segment(communicationId)+"/call";
	public static string CommunicationTranscript(
		string communicationId,long communicationRevision,
		long transcriptVersion
	) {
		// Both numbers must be at least 1. For example, id c1 with revision 3 and version 2 gives
		// /api/v2/communications/c1/transcript?communicationRevision=3&transcriptVersion=2, the
		// exact form VoiceProductContract compares against.
		if(communicationRevision<1||transcriptVersion<1)
			throw new ArgumentOutOfRangeException(nameof(communicationRevision));
		return "/api/v2/communications/"+Segment(communicationId)+"/transcript"+
			$"?communicationRevision={communicationRevision}&"+
			$"transcriptVersion={transcriptVersion}";
	}
	public static string ClientDevice(string deviceId)=>
		"/api/v2/client-devices/"+Segment(deviceId);
	public static string NotificationRead(string notificationId)=>
		"/api/v2/notifications/"+Segment(notificationId)+"/read";
	public static string NativeContacts(
		string organizationId,string query,string state,
		string? cursor=null,int limit=50
	) {
		// The organization id, trimmed query, state and cursor are all escaped as query values, so
		// any text is accepted for them.
		var path=$"/api/v2/contacts?view=directory&organizationId="+
			$"{Query(organizationId)}&query={Query(query.Trim())}&state={Query(state)}&limit={limit}";
		return cursor is null?path:path+"&cursor="+Query(cursor);
	}
	/// <summary>
	/// Paging here is page-based rather than cursor-based, and page and perPage are inserted as
	/// given.
	/// </summary>
	public static string OutboundMessagingNumbers(
		string organizationId,int page=1,int perPage=100
	)=>$"/api/v2/numbers?organizationId={Query(organizationId)}"+
		$"&purpose=outboundMessaging&page={page}&perPage={perPage}";
	/// <summary>
	/// The archived and spam filters are fixed to false, so only the number, search text and paging
	/// vary.
	/// </summary>
	public static string OutboundMessagingContacts(
		string organizationId,string numberId,string search,
		int page=1,int perPage=100
	)=>$"/api/v2/contacts?organizationId={Query(organizationId)}&"+
		$"numberId={Query(numberId)}&archived=false&spam=false"+
		$"&search={Query(search.Trim())}&page={page}&perPage={perPage}";
	public static string SmsConversationMessages(
		string conversationId,int page=1,int perPage=100
	)=>$"/api/v2/conversations/{Segment(conversationId)}/messages"+
		$"?page={page}&perPage={perPage}";
	public static string SmsConversationMessagesSend(string conversationId)=>
		$"/api/v2/conversations/{Segment(conversationId)}/messages/send";
	public static string NativeCrews(
		string organizationId,string query,string? cursor=null,
		int limit=50
	) {
		var path=$"/api/v2/internal-chat/recipients?view=crew"+
			$"&organizationId={Query(organizationId)}&query={Query(query.Trim())}&limit={limit}";
		return cursor is null?path:path+"&cursor="+Query(cursor);
	}
	public static string InternalChatRecipients(
		string organizationId,string search,int page=1,int perPage=100
	)=>$"/api/v2/internal-chat/recipients?"+
		$"organizationId={Query(organizationId)}&page={page}&"+
		$"perPage={perPage}&search={Query(search.Trim())}";
	/// <summary>
	/// This is a property rather than a constant, returning the same fixed path on each access.
	/// </summary>
	public static string InternalChatThreads=>
		"/api/v2/internal-chat/threads";
	/// <summary>
	/// A call with only a thread id binds to the one-parameter overload below, because C# prefers
	/// the candidate that needs no default arguments. The paged form is reached only when page or
	/// perPage is supplied.
	/// </summary>
	public static string InternalChatMessages(
		string threadId,int page=1,int perPage=100
	)=>$"/api/v2/internal-chat/threads/{Segment(threadId)}/messages"+
		$"?page={page}&perPage={perPage}";
	public static string InternalChatMessages(string threadId)=>
		"/api/v2/internal-chat/threads/"+Segment(threadId)+"/messages";
	public static string InternalChatRead(string threadId)=>
		"/api/v2/internal-chat/threads/"+Segment(threadId)+"/read";
	public static string NotificationList(
		string state,string? cursor=null,int limit=50
	) {
		// State must be one of three literal words, which is why it can be inserted without
		// escaping. The cursor can be any text, so it is escaped.
		if(state is not("all"or"unread"or"read")||limit<1||limit>100)
			throw new ArgumentException("Invalid notification list query.");
		var path=$"{Notifications}?state={state}&limit={limit}";
		return cursor is null?path:path+"&cursor="+Uri.EscapeDataString(cursor);
	}
	public static string BackgroundReceiver(string receiverId)=>
		"/api/v2/auth/native/background-receivers/"+Segment(receiverId);
	public static string ActivateBackgroundReceiver(string receiverId)=>
		BackgroundReceiver(receiverId)+"/activate";
	public static string RefreshBackgroundReceiver(string receiverId)=>
		BackgroundReceiver(receiverId)+"/session/refresh";
	/// <summary>
	/// Both substring checks scan the whole string, query included. Escaping leaves letters
	/// unchanged, so a search term or cursor containing "pocketbase" also causes rejection.
	/// </summary>
	public static void RequireProductRoute(string route) {
		if(!route.StartsWith(Prefix,StringComparison.Ordinal)||
			route.Contains("pocketbase",StringComparison.OrdinalIgnoreCase)||
			route.Contains("/api/collections/",StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("Only versioned Bottle product API routes are permitted.",nameof(route));
	}
	private static string Segment(string value) {
		// Accepts only non-blank values made of ASCII letters, digits and the characters '-', '_',
		// '.' and ':', and returns them unchanged. For example "thr_01:a" passes, while "a/b" or
		// "a b" throws ArgumentException, so an identifier cannot add a path separator or query
		// delimiter.
		if(string.IsNullOrWhiteSpace(value)|| value.Any(
			c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_'or'.'or':')
		))throw new ArgumentException("Invalid opaque resource identifier.");
		return value;
	}
	/// <summary>
	/// Percent-escapes reserved characters, so "a b&amp;c" becomes "a%20b%26c" and cannot start a
	/// new query parameter.
	/// </summary>
	private static string Query(string value)=>Uri.EscapeDataString(value);
}

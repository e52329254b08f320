/*
 * Turns API contract records into display rows. Each row's constructor computes every label once
 * into a get-only property and keeps the source record beside them. Two interchangeable
 * IShellConversationDataSource implementations supply the conversations, activity and email
 * threads that these rows wrap: one reads a bundled JSON fixture on each call, the other asks the
 * communications read service with a fixed organization context. Timeline filters come from a
 * static option list whose first entry is a shared "All" instance.
 */
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using Windows.Foundation;
using Windows.Storage.Streams;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Bottle.Windows.App.ViewModels;

/// <summary>
/// Labels are computed once, so a changed thread needs a new row object rather than a mutation.
/// </summary>
public sealed class InboxThreadRowViewModel
{
    public InboxThreadRowViewModel(EmailThreadRow source)
    {
        Source = source;
        // Falls back from the linked contact's name to the correspondent's display value, then to
        // fixed text.
        Sender = source.Contact?.DisplayName ?? source.Correspondent?.DisplayValue ?? "Unknown sender";
        // Whitespace-only subjects are treated the same as null and show "(No subject)".
        Subject = string.IsNullOrWhiteSpace(source.Subject) ? "(No subject)" : source.Subject!;
        UpdatedAt = source.UpdatedAt.ToLocalTime().ToString("g");
        // UnreadCount 3 gives "3 unread"; 0 gives "Read".
        UnreadLabel = source.ReadState.UnreadCount == 0 ? "Read" : $"{source.ReadState.UnreadCount} unread";
        // NeedsReply is checked first, so a thread with NeedsReply true and State "complete" reads
        // "Needs reply"; any state other than "complete" reads "Open".
        WorkLabel = source.WorkState.NeedsReply ? "Needs reply" : source.WorkState.State == "complete" ? "Complete" : "Open";
    }

    public EmailThreadRow Source { get; }
    public string Sender { get; }
    public string Subject { get; }
    public string UpdatedAt { get; }
    public string UnreadLabel { get; }
    public string WorkLabel { get; }
}

public sealed class AssociationContactRowViewModel
{
    public AssociationContactRowViewModel(NativeContact source)
    {
        Source = source;
        DisplayName = source.DisplayName;
        CompanyLabel = source.Company ?? "No company";
        // The company is appended after a comma only when Company is non-null, while CompanyLabel
        // shows a placeholder instead.
        AccessibilityLabel = source.Company is null
            ? "Existing Contact " + source.DisplayName
            : "Existing Contact " + source.DisplayName + ", " + source.Company;
    }

    public NativeContact Source { get; }
    public string DisplayName { get; }
    public string CompanyLabel { get; }
    public string AccessibilityLabel { get; }
}

public sealed class InboxMessageRowViewModel
{
    public InboxMessageRowViewModel(EmailThreadMessage source)
    {
        Source = source;
        // Any direction other than "inbound" is labelled as sent, here and in ActorLabel,
        // RouteLabel and AccessibilityLabel.
        DirectionLabel = source.Direction == "inbound" ? "Received" : "Sent";
        ActorLabel = source.AuthoredBy?.DisplayName ?? (source.Direction == "inbound" ? "External sender" : "Bottle teammate");
        RouteLabel = source.Direction == "inbound" ? "Received at " + source.Route.DisplayLabel : "Sent via " + source.Route.DisplayLabel;
        // Every underscore becomes a space and the casing is left unchanged, so "a_b_c" reads "a b
        // c".
        DeliveryLabel = source.DeliveryState.Replace('_', ' ');
        OccurredAt = source.OccurredAt.ToLocalTime().ToString("g");
        AccessibilityLabel = $"{(source.Direction == "inbound" ? "Received" : "Sent")} email, {source.OccurredAt.ToLocalTime():g}, {source.Route.DisplayLabel}";
    }

    public EmailThreadMessage Source { get; }
    public string DirectionLabel { get; }
    public string ActorLabel { get; }
    public string RouteLabel { get; }
    public string DeliveryLabel { get; }
    public string OccurredAt { get; }
    public string AccessibilityLabel { get; }
}

public sealed class InboxSearchResultRowViewModel
{
    public InboxSearchResultRowViewModel(CommunicationSearchResult source)
    {
        Source = source;
        // A null subject shows "(No subject)" for email results; on other channels the result type
        // is shown in its place.
        Subject = source.Subject ?? (source.Channel == "email" ? "(No subject)" : source.ResultType);
        Preview = source.SafeSnippet;
        // The channel is upper-cased with invariant rules, so "sms" at a given time reads "SMS · "
        // followed by the "g" short date and time.
        ContextLabel = $"{source.Channel.ToUpperInvariant()} · {source.OccurredAt.ToLocalTime():g}";
        // NeedsReply wins over Unread, so a result with both set reads "Needs reply".
        StateLabel = source.NeedsReply ? "Needs reply" : source.Unread ? "Unread" : "Read";
    }

    public CommunicationSearchResult Source { get; }
    public string Subject { get; }
    public string Preview { get; }
    public string ContextLabel { get; }
    public string StateLabel { get; }
}

/// <summary>
/// Every call re-reads lists.json from ContractFixtures under the app's base directory; nothing is
/// cached between calls.
/// </summary>
public sealed class FixtureShellConversationDataSource : IShellConversationDataSource
{
    public async Task<IReadOnlyList<ActivityConversation>> LoadAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ContractFixtures", "communications", "lists.json");
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
        return CommunicationsJson.DecodeAllFixture(bytes).Data;
    }

    /// <summary>
    /// The fixture has no connectivity modes, so "current" loading returns the same data as
    /// LoadAsync.
    /// </summary>
    public Task<IReadOnlyList<ActivityConversation>> LoadCurrentAsync(CancellationToken cancellationToken) => LoadAsync(cancellationToken);

    public async Task<IReadOnlyList<CustomerActivity>> LoadActivityAsync(ActivityConversation conversation, CancellationToken cancellationToken)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ContractFixtures", "communications", "lists.json");
        using var document = JsonDocument.Parse(await File.ReadAllBytesAsync(path, cancellationToken));
        // Only the raw text of lists.activity is re-encoded as UTF-8 bytes and passed to the
        // decoder, which also receives the conversation.
        var bytes = Encoding.UTF8.GetBytes(document.RootElement.GetProperty("lists").GetProperty("activity").GetRawText());
        return CommunicationReadContract.DecodeActivity(bytes, conversation).Data;
    }

    public async Task<EmailThreadRow?> LoadEmailThreadAsync(ActivityConversation conversation, CancellationToken cancellationToken)
    {
        // Non-email conversations return null without touching the file.
        if (conversation.Target.Channel != "email")
        {
            return null;
        }
        var path = Path.Combine(AppContext.BaseDirectory, "ContractFixtures", "communications", "lists.json");
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var threads = document.RootElement.GetProperty("lists").GetProperty("threads").GetRawText();
            // Decodes lists.threads for the conversation's account and the "inbox" mailbox;
            // SingleOrDefault yields null when no thread id matches and throws if more than one
            // does.
            return CommunicationReadContract.DecodeThreads(Encoding.UTF8.GetBytes(threads), conversation.Target.AccountId, "inbox").Data
                .SingleOrDefault(value => value.Id == conversation.Target.ThreadId);
        }
        finally
        {
            // Zeroes the file bytes after decoding, whether the parse succeeded or threw.
            Array.Clear(bytes);
        }
    }
}

/// <summary>
/// Every call uses the context held from construction and unwraps the page data from the service
/// result's Value.
/// </summary>
public sealed class LiveShellConversationDataSource : IShellConversationDataSource
{
    private readonly CommunicationsReadService _service;
    private readonly AuthorizedOrganizationContext _context;

    public LiveShellConversationDataSource(CommunicationsReadService service, AuthorizedOrganizationContext context)
    {
        _service = service;
        _context = context;
    }

    public async Task<IReadOnlyList<ActivityConversation>> LoadAsync(CancellationToken cancellationToken)
        => (await _service.ListAllAsync(_context, cancellationToken: cancellationToken)).Value.Data;

    /// <summary>
    /// Differs from LoadAsync only in asking for CurrentPreferred connectivity; LoadAsync leaves
    /// the service's default in place.
    /// </summary>
    public async Task<IReadOnlyList<ActivityConversation>> LoadCurrentAsync(CancellationToken cancellationToken)
        => (await _service.ListAllAsync(_context, connectivity: ReadConnectivity.CurrentPreferred, cancellationToken: cancellationToken)).Value.Data;

    public async Task<IReadOnlyList<CustomerActivity>> LoadActivityAsync(ActivityConversation conversation, CancellationToken cancellationToken)
        => (await _service.ListActivityAsync(_context, conversation, cancellationToken: cancellationToken)).Value.Data;

    public async Task<EmailThreadRow?> LoadEmailThreadAsync(ActivityConversation conversation, CancellationToken cancellationToken)
    {
        if (conversation.Target.Channel != "email")
        {
            return null;
        }
        // The cursor is null, so only the first page of the mailbox's threads is searched; a
        // thread that appears only on a later page yields null.
        var value = await _service.ListThreadsAsync(_context, mailboxId: conversation.Target.AccountId!, cursor: null, connectivity: ReadConnectivity.NetworkPreferred, cancellationToken: cancellationToken);
        // The lambda parameter shadows the outer value variable, and SingleOrDefault throws if two
        // threads share the id.
        return value.Value.Data.SingleOrDefault(value => value.Id == conversation.Target.ThreadId);
    }
}

public sealed class ConversationRowViewModel
{
    public ConversationRowViewModel(ActivityConversation source)
    {
        Source = source;
        Id = source.Id;
        DisplayName = source.Subject.DisplayName;
        Preview = source.LatestActivity.SafePreview;
        // Maps the latest activity's channel; unknown channels read "Message".
        ChannelLabel = source.LatestActivity.Channel switch
        {
            "email" => "Email",
            "sms" => "Text",
            "internal_chat" => "Chat",
            "voice_history" => "Call history",
            _ => "Message"
        };
        RouteLabel = (source.LatestActivity.Direction == "inbound" ? "Received at" : "Sent via") + " " + source.LatestActivity.Route.DisplayLabel;
        UnreadCount = source.ReadState.UnreadCount;
        // The badge collapses whenever the count is not positive.
        UnreadVisibility = source.ReadState.UnreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        Initials = BuildInitials(source.Subject.DisplayName);
    }

    public ActivityConversation Source { get; }
    public string Id { get; }
    public string DisplayName { get; }
    public string Preview { get; }
    public string ChannelLabel { get; }
    public string RouteLabel { get; }
    public int UnreadCount { get; }
    public Visibility UnreadVisibility { get; }
    public string Initials { get; }

    /// <summary>
    /// Splits on spaces, drops empty parts, and upper-cases the first character of at most two
    /// parts, so "north  ridge farms" becomes "NR"; an empty or all-space name yields "".
    /// </summary>
    private static string BuildInitials(string name)
        => string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));
}

public sealed class NotificationRowViewModel
{
    public NotificationRowViewModel(NotificationCenterItem source)
    {
        Source = source;
        Title = source.Presentation.Title;
        Body = source.Presentation.Body;
        OccurredAt = source.OccurredAt.ToLocalTime().ToString("g");
        Channel = ChannelName(source.Channel);
        // Weight is a font-weight name as a string; any state other than "unread" is treated as
        // read here and in the three labels below.
        Weight = source.State == "unread" ? "SemiBold" : "Normal";
        StateLabel = source.State == "unread" ? "Unread" : "Read";
        // Joins state, channel name and local "g" time with middle dots.
        MetadataLabel = $"{(source.State == "unread" ? "Unread" : "Read")} · {ChannelName(source.Channel)} · {source.OccurredAt.ToLocalTime():g}";
        AccessibilityLabel = $"{(source.State == "unread" ? "Unread" : "Read")} {source.Presentation.Title}. {source.Presentation.Body}";
    }

    public NotificationCenterItem Source { get; }
    public string Title { get; }
    public string Body { get; }
    public string OccurredAt { get; }
    public string Channel { get; }
    public string Weight { get; }
    public string StateLabel { get; }
    public string MetadataLabel { get; }
    public string AccessibilityLabel { get; }

    /// <summary>
    /// Same mapping as the conversation row's channel labels, with "Message" for unknown channels.
    /// </summary>
    private static string ChannelName(string channel) => channel switch
    {
        "email" => "Email",
        "sms" => "Text",
        "internal_chat" => "Chat",
        "voice_history" => "Call history",
        _ => "Message"
    };
}

public sealed class NotificationPreferenceRowViewModel
{
    public NotificationPreferenceRowViewModel(NotificationPreference source)
    {
        Source = source;
        // Preference labels use their own wording and fall back to "Notification".
        DisplayLabel = source.Channel switch
        {
            "email" => "Email",
            "sms" => "Text messages",
            "internal_chat" => "Crew chat",
            "voice_history" => "Call history",
            _ => "Notification"
        };
        // A null AccountId marks a preference that covers every authorized account.
        ScopeLabel = source.AccountId is null ? "Applies to all authorized accounts" : "Applies to one authorized account";
        Enabled = source.Enabled;
    }

    public NotificationPreference Source { get; }
    public string DisplayLabel { get; }
    public string ScopeLabel { get; }
    /// <summary>
    /// Settable for binding; changing it does not write back to Source.
    /// </summary>
    public bool Enabled { get; set; }
}

public sealed class SmsNumberRowViewModel
{
    public SmsNumberRowViewModel(NativeSmsNumber source)
    {
        Source = source;
        // Silenced numbers get a trailing "silenced" segment after the name and phone number.
        DisplayLabel = source.Silenced ? source.Name + " · " + source.PhoneNumber + " · silenced" : source.Name + " · " + source.PhoneNumber;
    }

    public NativeSmsNumber Source { get; }
    public string DisplayLabel { get; }
}

public sealed class SmsContactRowViewModel
{
    public SmsContactRowViewModel(NativeSmsContact source)
    {
        Source = source;
        DisplayLabel = source.Name + " · " + source.PhoneNumber;
        // A contact is eligible only when none of the three flags is set.
        IsEligible = !source.Archived && !source.Spam && !source.Unsubscribed;
        // Checks run in the order Unsubscribed, Spam, Archived, so a contact that is both spam and
        // archived reads "Spam".
        StateLabel = source.Unsubscribed ? "Unsubscribed" : source.Spam ? "Spam" : source.Archived ? "Archived" : "Available";
    }

    public NativeSmsContact Source { get; }
    public string DisplayLabel { get; }
    public bool IsEligible { get; }
    public string StateLabel { get; }
}

public sealed class SmsMessageRowViewModel
{
    public SmsMessageRowViewModel(NativeSmsMessage source)
    {
        Source = source;
        DirectionLabel = source.Direction == "inbound" ? "Received" : "Sent";
        Body = source.Body;
        OccurredAt = source.CreatedAt.ToLocalTime().ToString("g");
        // Precedence is Failed, then a non-empty delivery status shown verbatim, then read or
        // unread; an empty status string falls through to the read state.
        StateLabel = source.Failed ? "Failed" : source.DeliveryStatus?.Status is { Length: > 0 } status ? status : source.Read ? "Read" : "Unread";
        // With no media the label is empty and the row below stays collapsed.
        MediaLabel = source.Media.Count == 0 ? string.Empty : $"{source.Media.Count} media attachment(s)";
        MediaVisibility = source.Media.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    public NativeSmsMessage Source { get; }
    public string DirectionLabel { get; }
    public string Body { get; }
    public string OccurredAt { get; }
    public string StateLabel { get; }
    public string MediaLabel { get; }
    public Visibility MediaVisibility { get; }
    /// <summary>
    /// Rebuilt on every read from Source and StateLabel, unlike the other labels, which are fixed
    /// at construction.
    /// </summary>
    public string AccessibilityLabel => $"{(Source.Direction == "inbound" ? "Received" : "Sent")} text, {Source.CreatedAt.ToLocalTime():g}, {StateLabel}. {Source.Body}";
}

public sealed class TimelineFilterRowViewModel
{
    public TimelineFilterRowViewModel(ActivityTimelineFilter filter, string displayName)
    {
        Filter = filter;
        DisplayName = displayName;
    }

    public ActivityTimelineFilter Filter { get; }
    public string DisplayName { get; }

    /// <summary>
    /// One shared instance that also heads Options, so a selection compared by reference with All
    /// matches the list entry.
    /// </summary>
    public static TimelineFilterRowViewModel All { get; } = new(ActivityTimelineFilter.All, "All activity");

    /// <summary>
    /// List order is the display order, with All first.
    /// </summary>
    public static IReadOnlyList<TimelineFilterRowViewModel> Options { get; } =
    [
        All,
        new TimelineFilterRowViewModel(ActivityTimelineFilter.Email, "Email"),
        new TimelineFilterRowViewModel(ActivityTimelineFilter.Text, "Text"),
        new TimelineFilterRowViewModel(ActivityTimelineFilter.EmailAndText, "Email and text"),
        new TimelineFilterRowViewModel(ActivityTimelineFilter.InternalChat, "Chat"),
        new TimelineFilterRowViewModel(ActivityTimelineFilter.CallHistory, "Call history")
    ];
}

public sealed class ActivityRowViewModel
{
    /// <summary>
    /// The caller decides which row starts the unread boundary; the row only shows or hides the
    /// divider and its label.
    /// </summary>
    public ActivityRowViewModel(CustomerActivity source, bool startsUnreadBoundary = false)
    {
        Source = source;
        Preview = source.SafePreview;
        // Unknown channels read "Activity", not "Message" as in the conversation rows.
        Channel = source.Channel switch { "email" => "Email", "sms" => "Text", "internal_chat" => "Chat", "voice_history" => "Call history", _ => "Activity" };
        RouteLabel = (source.Direction == "inbound" ? "Received at" : "Sent via") + " " + source.Route.DisplayLabel;
        OccurredAt = source.OccurredAt.LocalDateTime.ToString("g");
        // Read rows use normal weight and unread rows SemiBold, matching the notification rows.
        ReadStateLabel = source.ReadState.Read ? "Read" : "Unread";
        Weight = source.ReadState.Read ? "Normal" : "SemiBold";
        UnreadBoundaryLabel = startsUnreadBoundary ? "Unread activity" : string.Empty;
        UnreadBoundaryVisibility = startsUnreadBoundary ? Visibility.Visible : Visibility.Collapsed;
    }

    public CustomerActivity Source { get; }
    public string Preview { get; }
    public string Channel { get; }
    public string RouteLabel { get; }
    public string OccurredAt { get; }
    public string ReadStateLabel { get; }
    public string Weight { get; }
    public string UnreadBoundaryLabel { get; }
    public Visibility UnreadBoundaryVisibility { get; }
}

public sealed class MailAttachmentRowViewModel
{
    public MailAttachmentRowViewModel(MailAttachment source)
    {
        Source = source;
        FileName = source.FileName;
        // N0 groups thousands in the current culture, so 1048576 bytes reads "1,048,576 bytes"
        // under en-US.
        SizeLabel = $"{source.SizeBytes:N0} bytes";
        StateLabel = source.Availability switch
        {
            "scanning" => "Scanning",
            "previewable" => "Preview and download available",
            "downloadOnly" => "Download available",
            // A transient preview rendering failure must not mask a
            // usable download (INVARIANTS.md §7.7).
            "previewFailed" => source.DownloadUrl is not null ? "Preview unavailable; download available" : "Attachment processing failed",
            "quarantined" => "Quarantined",
            "rejected" => "Rejected",
            _ => "Unavailable"
        };
        // Preview and download flags depend only on URL presence, independently of the
        // availability label; an unknown availability still reads "Unavailable".
        CanPreview = source.PreviewUrl is not null;
        CanDownload = source.DownloadUrl is not null;
    }

    public MailAttachment Source { get; }
    public string FileName { get; }
    public string SizeLabel { get; }
    public string StateLabel { get; }
    public bool CanPreview { get; }
    public bool CanDownload { get; }
    /// <summary>
    /// Saving is allowed exactly when downloading is.
    /// </summary>
    public bool CanSave => CanDownload;
}

public sealed class DraftAttachmentRowViewModel
{
    /// <summary>
    /// An upload state other than "finalized" overrides any scan state, so a draft attachment reads
    /// "Ready to send" only when it is finalized, clean and released; a finalized, clean attachment
    /// with any other release state reads "Blocked".
    /// </summary>
    public DraftAttachmentRowViewModel(OutboundDraftAttachment source)
    {
        Source = source;
        FileName = source.FileName;
        SizeLabel = $"{source.SizeBytes:N0} bytes";
        // Prominent, explicit inspection states: a draft attachment that
        // is still uploading, pending, or has reached a terminal non-send
        // state must never read as sendable.
        StateLabel = source.UploadState != "finalized" ? "Uploading" : source.ScanState switch
        {
            "pending" => "Inspection pending",
            "clean" when source.ReleaseState == "released" => "Ready to send",
            // Every other combination fails closed with its own label:
            // quarantined/rejected/failed always survive a release intent
            // (INVARIANTS.md §7.7), and a "clean" scan whose release is
            // still pending operator action has no release yet to attach.
            "quarantined" => "Quarantined — cannot send",
            "rejected" => "Rejected — cannot send",
            "failed" => "Inspection failed — cannot send",
            _ => "Blocked"
        };
        // Unlike the send label, removal stays available in every upload state except "removed",
        // including while the file is still uploading.
        CanRemove = source.UploadState != "removed";
    }

    public OutboundDraftAttachment Source { get; }
    public string FileName { get; }
    public string SizeLabel { get; }
    public string StateLabel { get; }
    public bool CanRemove { get; }
}

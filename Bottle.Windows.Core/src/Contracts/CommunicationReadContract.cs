/*
 * Decodes JSON bodies of communications read responses into typed envelopes and rejects any
 * payload whose shape or scope does not match, throwing ContractViolationException instead of
 * returning partial data. Each public decoder deserializes with the shared options and checks the
 * success flag and contract version through RequireEnvelope. Most decoders then validate
 * pagination and check every row against the scope the caller passes in, such as organization,
 * mailbox, thread or conversation, and against closed sets of literal values. The private
 * predicates supply the shared id, length and text rules. No state is kept between calls.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Bottle.Windows.Core.Contracts;

public static class CommunicationReadContract
{
    /// <summary>
    /// Unlike the other list decoders this one does not validate pagination. A row may omit
    /// OrganizationId or ContactId, but a value that is present must equal the conversation's.
    /// CommunicationId only has to be non-empty and is not run through ValidId.
    /// </summary>
    public static ListEnvelope<CustomerActivity> DecodeActivity(ReadOnlySpan<byte> json, ActivityConversation conversation)
    {
        var envelope = JsonSerializer.Deserialize<ListEnvelope<CustomerActivity>>(
            json,
            CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Activity response decoded to null.");
        RequireEnvelope(envelope.Success, envelope.Meta.ContractVersion);
        if (envelope.Data.Any(item =>
            item.CommunicationId.Length == 0 ||
            item.OrganizationId is not null && item.OrganizationId != conversation.OrganizationId ||
            item.Channel is not ("sms" or "email" or "voice_history" or "internal_chat") ||
            item.Direction is not ("inbound" or "outbound") ||
            item.ContactId is not null && item.ContactId != conversation.Subject.ContactId))
        {
            throw new ContractViolationException("Activity response does not bind to its conversation.");
        }
        return envelope;
    }

    /// <summary>
    /// Mailboxes must arrive as one complete page, because a true HasMore or any cursor is
    /// rejected. Every mailbox must belong to organizationId, be readable and active, and have an
    /// id that no other row shares. Name and address limits are counted in UTF-8 bytes.
    /// </summary>
    public static ListEnvelope<Mailbox> DecodeMailboxes(ReadOnlySpan<byte> json, string organizationId)
    {
        var envelope = JsonSerializer.Deserialize<ListEnvelope<Mailbox>>(
            json,
            CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Mailbox response decoded to null.");
        RequireEnvelope(envelope.Success, envelope.Meta.ContractVersion);
        ValidatePagination(envelope.Pagination);
        // The duplicate test compares a distinct count with the total: ids ["a","b","a"] give 2
        // distinct against 3 rows, so the response is rejected.
        if (envelope.Pagination.HasMore || envelope.Pagination.NextCursor is not null ||
            envelope.Data.Select(static item => item.Id).Distinct(StringComparer.Ordinal).Count() != envelope.Data.Count ||
            envelope.Data.Any(item =>
                item.OrganizationId != organizationId ||
                !item.CanRead ||
                item.Status != "active" ||
                item.Kind is not ("shared" or "individual") ||
                !ValidId(item.Id) ||
                !ValidId(item.AccountId) ||
                !ValidId(item.PrimaryEndpointId) ||
                !Bounded(item.DisplayName, 320) ||
                !Bounded(item.PrimaryAddress, 320) ||
                !Bounded(item.Role, 80)))
        {
            throw new ContractViolationException("Mailbox response crossed authorization scope.");
        }
        return envelope;
    }

    // Separate from the page envelope because filter counts describe the
    // whole filtered membership, never the requested source page.
    public static ThreadListEnvelope DecodeThreads(
        ReadOnlySpan<byte> json,
        string mailboxId,
        string folderKey = "inbox")
    {
        // The folder key is checked before parsing, so an unsupported key fails without reading
        // the body.
        RequireFolderKey(folderKey);
        var envelope = JsonSerializer.Deserialize<ThreadListEnvelope>(
            json,
            CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Thread response decoded to null.");
        RequireEnvelope(envelope.Success, envelope.Meta.ContractVersion);
        ValidatePagination(envelope.Pagination);
        var counts = envelope.FilterCounts;
        // Open and Complete must add up to All: All 10, Open 7 and Complete 3 passes, while Open 7
        // and Complete 4 fails. Unread and NeedsReply only have to be non-negative and are not
        // capped by All.
        bool countsInvalid =
            new[] { counts.All, counts.Unread, counts.NeedsReply, counts.Open, counts.Complete }.Any(value => value < 0) ||
            counts.Open + counts.Complete != counts.All;
        // Every row must belong to the requested mailbox and folder. LastReadSequence may not pass
        // LatestSequence, so latest 5 with last read 6 is rejected. NeedsReply and its basis id
        // must go together: true requires a basis and false requires none. Work-state revisions
        // start at 1.
        bool rowsInvalid = envelope.Data.Any(item =>
            item.MailboxId != mailboxId ||
            item.Folder != folderKey ||
            !ValidId(item.Id) ||
            !ValidId(item.LatestCommunicationId) ||
            Encoding.UTF8.GetByteCount(item.Subject) > 1000 ||
            item.ReadState.UnreadCount < 0 ||
            (item.ReadState.LatestSequence is < 0 || item.ReadState.LastReadSequence > item.ReadState.LatestSequence) ||
            item.BaseRevision < 0 ||
            item.ReadState.ReadBy is not null && item.ReadState.ReadBy.UserId != item.ReadState.ReadByUserId ||
            item.WorkState.State is not ("open" or "complete") ||
            item.WorkState.Revision < 1 ||
            item.WorkState.NeedsReply == (item.WorkState.NeedsReplyBasisCommunicationId is null) ||
            item.WorkState.NeedsReplyBasisCommunicationId is { } basis && !ValidId(basis) ||
            item.ContactId is { } contactId && !ValidId(contactId) ||
            item.Contact is not null && item.Contact.Id != item.ContactId ||
            !ValidCorrespondent(item.Correspondent, item.ContactId));
        // All three results are computed before this point, and any one failure gives the same
        // exception message.
        if (envelope.Data.Select(static item => item.Id).Distinct(StringComparer.Ordinal).Count() != envelope.Data.Count ||
            countsInvalid ||
            rowsInvalid)
        {
            throw new ContractViolationException("Thread response crossed mailbox or state scope.");
        }
        return envelope;
    }

    /// <summary>
    /// A missing correspondent is accepted. Otherwise its ContactId must equal the thread's
    /// ContactId exactly, with both null allowed. The state must be "confirmed" exactly when a
    /// ContactId is present, so "confirmed" with no contact fails and "suggested" with a contact
    /// fails.
    /// </summary>
    private static bool ValidCorrespondent(EmailCorrespondent? value, string? threadContactId)
    {
        if (value is null)
        {
            return true;
        }

        bool identityAndAssociationOpen =
            ValidId(value.EndpointId) &&
            Bounded(value.NormalizedValue, 320) &&
            Bounded(value.DisplayValue, 320) &&
            value.AssociationRevision >= 1 &&
            value.AssociationState is "unlinked" or "suggested" or "confirmed" or "ambiguous" or "expired";
        bool projectedEntityOpen = value.ContactId is null || ValidId(value.ContactId);
        bool entityAgreesWithThread =
            value.ContactId == threadContactId &&
            value.AssociationState == "confirmed" == (value.ContactId is not null);
        bool displayOpen =
            (value.ContactDisplayName is null || Bounded(value.ContactDisplayName, 320)) &&
            (value.CompanyName is null || Bounded(value.CompanyName, 320));
        return identityAndAssociationOpen &&
            projectedEntityOpen &&
            entityAgreesWithThread &&
            displayOpen;
    }

    /// <summary>
    /// The folder list must contain exactly six folders in a fixed order with fixed scopes,
    /// compared by position. A reordered list with the same members is rejected. Folders must
    /// arrive on one page, and drafts may never report unread items.
    /// </summary>
    public static ListEnvelope<MailboxFolder> DecodeMailboxFolders(ReadOnlySpan<byte> json)
    {
        var envelope = JsonSerializer.Deserialize<ListEnvelope<MailboxFolder>>(
            json,
            CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Mailbox folder response decoded to null.");
        RequireEnvelope(envelope.Success, envelope.Meta.ContractVersion);
        ValidatePagination(envelope.Pagination);
        var expected = new[]
        {
            ("inbox", "perUser"),
            ("sent", "mailboxWithPerUserView"),
            ("drafts", "ownerPrivate"),
            ("archive", "perUser"),
            ("spam", "perUserWithSharedSecurity"),
            ("trash", "perUser")
        };
        // Because || short-circuits, a count other than six is rejected before the indexed Where
        // runs, so expected[index] cannot go out of range.
        if (envelope.Pagination.HasMore ||
            envelope.Pagination.NextCursor is not null ||
            envelope.Data.Count != expected.Length ||
            envelope.Data.Where((folder, index) =>
                folder.Key != expected[index].Item1 ||
                folder.Scope != expected[index].Item2 ||
                !Bounded(folder.DisplayName, 80) ||
                folder.Count < 0 ||
                folder.UnreadCount < 0 ||
                folder.UnreadCount > folder.Count ||
                folder.Key == "drafts" && folder.UnreadCount != 0).Any())
        {
            throw new ContractViolationException("Mailbox folders crossed the closed projection.");
        }
        return envelope;
    }

    /// <summary>
    /// Messages must arrive in strictly increasing Sequence order. previousSequence starts at 0, so
    /// the first message needs a sequence of at least 1: the order 1, 2, 5 passes and 1, 3, 3
    /// fails. The ordering is checked only within this one response.
    /// </summary>
    public static ListEnvelope<EmailThreadMessage> DecodeEmailThreadMessages(
        ReadOnlySpan<byte> json,
        string organizationId,
        EmailThreadRow thread)
    {
        var envelope = JsonSerializer.Deserialize<ListEnvelope<EmailThreadMessage>>(
            json,
            CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Email thread messages decoded to null.");
        RequireEnvelope(envelope.Success, envelope.Meta.ContractVersion);
        ValidatePagination(envelope.Pagination);
        long previousSequence = 0;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in envelope.Data)
        {
            // When ContentId is null the expected path is null, so ContentPath must also be null.
            // Otherwise ContentPath must equal the content URL built from the message id.
            string expectedPath = message.ContentId is null
                ? null!
                : $"/api/v2/communications/{message.Id}/content";
            // The route role must follow the direction, with inbound giving "receiving" and
            // outbound giving "sending". Recipients must be non-empty, valid and unique. None of
            // the three timestamps may be left at its default value.
            bool messageInvalid =
                !ids.Add(message.Id) ||
                message.OrganizationId != organizationId ||
                message.ChannelThreadId != thread.Id ||
                message.MailboxId != thread.MailboxId ||
                message.Channel != "email" ||
                message.Kind != "message" ||
                message.Direction is not ("inbound" or "outbound") ||
                message.Sequence <= previousSequence ||
                !ValidId(message.Id) ||
                !ValidId(message.SenderEndpointId) ||
                message.RecipientEndpointIds.Count == 0 ||
                message.RecipientEndpointIds.Any(value => !ValidId(value)) ||
                message.RecipientEndpointIds.Distinct(StringComparer.Ordinal).Count() != message.RecipientEndpointIds.Count ||
                message.AuthoredBy is not null && message.AuthoredBy.UserId != message.AuthoredByUserId ||
                message.ContactConversationId is not null && !ValidId(message.ContactConversationId) ||
                message.ContactId is not null && !ValidId(message.ContactId) ||
                message.ContentId is not null && !ValidId(message.ContentId) ||
                message.ContentPath != expectedPath ||
                message.DeliveryState is not (
                    "accepted" or "received" or "queued" or "failed" or
                    "submitted" or "delivered" or "cancelled" or
                    "sent" or "outcome_unknown") ||
                message.OccurredAt == default ||
                message.CreatedAt == default ||
                message.UpdatedAt == default ||
                message.Route.Role != (message.Direction == "inbound" ? "receiving" : "sending") ||
                message.Route.State is not ("active" or "inactive") ||
                message.Route.MailboxId != thread.MailboxId ||
                !ValidId(message.Route.AccountId) ||
                !ValidId(message.Route.AddressId) ||
                !Bounded(message.Route.DisplayLabel, 320);
            if (messageInvalid)
            {
                throw new ContractViolationException("Email thread messages crossed thread or route scope.");
            }
            // The sequence is recorded only after the message passes, so the next message is
            // compared with the last accepted one.
            previousSequence = message.Sequence;
        }
        return envelope;
    }

    /// <summary>
    /// Each result must mirror its Target field by field. It then takes one of two exact shapes: a
    /// mailbox message for email, or a contact activity for every other channel.
    /// </summary>
    public static ListEnvelope<CommunicationSearchResult> DecodeSearch(ReadOnlySpan<byte> json)
    {
        var envelope = JsonSerializer.Deserialize<ListEnvelope<CommunicationSearchResult>>(
            json,
            CommunicationsJson.StrictOptions)
            ?? throw new ContractViolationException("Communications search decoded to null.");
        RequireEnvelope(envelope.Success, envelope.Meta.ContractVersion);
        ValidatePagination(envelope.Pagination);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var result in envelope.Data)
        {
            var target = result.Target;
            bool isMailbox = result.Channel == "email";
            // Each channel and kind pair maps to exactly one result type, for example ("call",
            // "voicemail") gives "voicemail". A pair such as ("sms", "call") maps to null and is
            // rejected by the next check.
            string expectedResultType = (result.Channel, result.Kind) switch
            {
                ("email", "message") => "emailMessage",
                ("sms", "message") => "smsMessage",
                ("call", "call") => "call",
                ("call", "voicemail") => "voicemail",
                _ => null!
            };
            // The preview must equal the snippet. The snippet may be empty but is limited to 320
            // runes with no control characters, and a subject, when present, must be non-blank and
            // at most 500 runes.
            bool resultInvalid =
                !ids.Add(result.Id) ||
                result.Id != result.CommunicationId ||
                expectedResultType is null ||
                result.ResultType != expectedResultType ||
                result.Direction is not ("inbound" or "outbound") ||
                !ValidId(result.Id) ||
                !ValidId(result.ThreadId) ||
                result.ContactId is not null && !ValidId(result.ContactId) ||
                result.OccurredAt == default ||
                result.SafePreview != result.SafeSnippet ||
                !SafeText(result.SafeSnippet, 320, true) ||
                result.Subject is not null && !SafeText(result.Subject, 500, false) ||
                target is null ||
                target.WebPath != result.WebPath ||
                target.ThreadId != result.ThreadId ||
                target.CommunicationId != result.CommunicationId ||
                target.ContactId != result.ContactId ||
                target.MailboxId != result.MailboxId ||
                target.FolderKey != result.FolderKey ||
                !SafeWebPath(result.WebPath);
            if (resultInvalid)
            {
                throw new ContractViolationException("Communications search crossed its closed result projection.");
            }
            // An email result needs a mailbox id and a folder key and must not carry an activity
            // id. Its path is rebuilt without escaping, because every inserted value has already
            // passed ValidId or RequireFolderKey.
            if (isMailbox)
            {
                if (result.MailboxId is null || !ValidId(result.MailboxId) ||
                    result.FolderKey is null || target.ActivityId is not null)
                {
                    throw new ContractViolationException("Email search target is not an exact mailbox message.");
                }
                RequireFolderKey(result.FolderKey);
                string expectedPath =
                    $"/inbox/{result.MailboxId}/folders/{result.FolderKey}/" +
                    $"{result.ThreadId}?communicationId={result.CommunicationId}";
                if (result.WebPath != expectedPath)
                {
                    throw new ContractViolationException("Email search path is not exact.");
                }
            }
            else
            {
                // Non-email results are contact activities. They carry no mailbox or folder and
                // must have both an activity id and a contact id.
                if (result.MailboxId is not null || result.FolderKey is not null ||
                    target.ActivityId is null || !ValidId(target.ActivityId) ||
                    result.ContactId is null)
                {
                    throw new ContractViolationException("Activity search target is not an exact contact activity.");
                }
                // Both values are escaped with Uri.EscapeDataString, so a contact id of "a:b" must
                // appear in the path as "a%3Ab".
                string expectedPath =
                    $"/conversations/contact/{Uri.EscapeDataString(result.ContactId)}" +
                    $"?activityId={Uri.EscapeDataString(target.ActivityId)}";
                if (result.WebPath != expectedPath)
                {
                    throw new ContractViolationException("Activity search path is not exact.");
                }
            }
        }
        return envelope;
    }

    /// <summary>
    /// The same six keys as the folder projection. This method is public and also runs on each
    /// email search result.
    /// </summary>
    public static void RequireFolderKey(string value)
    {
        if (value is not ("inbox" or "sent" or "drafts" or
            "archive" or "spam" or "trash"))
        {
            throw new ContractViolationException("Mailbox folder key is unsupported.");
        }
    }

    /// <summary>
    /// The version is compared with one exact string, so any other version, including a later one,
    /// is rejected.
    /// </summary>
    private static void RequireEnvelope(bool success, string version)
    {
        if (!success || version != "communications.v1")
        {
            throw new ContractViolationException("Communications response is unsupported.");
        }
    }

    /// <summary>
    /// SnapshotAt must be set, and HasMore must be true exactly when a cursor is present. HasMore
    /// false with the cursor "abc" fails. A cursor must be non-blank and at most 8192 UTF-8 bytes.
    /// ReadWatermark is not checked.
    /// </summary>
    private static void ValidatePagination(Pagination value)
    {
        const int MaximumOpaqueCursorBytes = 8192;
        if (value.SnapshotAt == default ||
            value.HasMore != (value.NextCursor is not null) ||
            value.NextCursor is not null && (string.IsNullOrWhiteSpace(value.NextCursor) ||
                Encoding.UTF8.GetByteCount(value.NextCursor) > MaximumOpaqueCursorBytes))
        {
            throw new ContractViolationException("Mail pagination is invalid.");
        }
    }

    /// <summary>
    /// An id must be 1 to 200 characters drawn from ASCII letters, digits, '-', '_', '.' and ':'.
    /// For example "thr_01:a" passes and "a b" fails on the space.
    /// </summary>
    private static bool ValidId(string value) =>
        value.Length is > 0 and <= 200 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.' or ':');

    /// <summary>
    /// Null, empty and whitespace-only values are rejected. The limit is in UTF-8 bytes, so 320
    /// bytes holds only 160 two-byte characters.
    /// </summary>
    private static bool Bounded(string value, int maximumBytes) =>
        !string.IsNullOrWhiteSpace(value) &&
        Encoding.UTF8.GetByteCount(value) <= maximumBytes;

    /// <summary>
    /// The limit counts Unicode scalar values, not bytes or UTF-16 units. With allowEmpty set a
    /// blank string passes the first check, but whitespace such as a newline is still rejected as a
    /// control character.
    /// </summary>
    private static bool SafeText(string value, int maximumCharacters, bool allowEmpty)
    {
        if (!allowEmpty && string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        return value.EnumerateRunes().Count() <= maximumCharacters &&
            !value.Any(char.IsControl);
    }

    /// <summary>
    /// The path must be rooted and must not start with "//". It may contain no control characters,
    /// no '@' and no "token" in any letter case.
    /// </summary>
    private static bool SafeWebPath(string value) =>
        value.StartsWith('/') && !value.StartsWith("//", StringComparison.Ordinal) &&
        !value.Any(char.IsControl) &&
        !value.Contains('@', StringComparison.Ordinal) &&
        !value.Contains("token", StringComparison.OrdinalIgnoreCase);
}

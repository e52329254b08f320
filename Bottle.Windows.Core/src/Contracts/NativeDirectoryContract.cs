/*
 * Checks deserialized directory and internal-chat responses against the caller's organization and
 * session before they are used, throwing ContractViolationException at the first rule that fails.
 * Contact and crew pages first pass the generic cursor-envelope check and then per-item checks,
 * while internal-chat pages use a separate page-number pagination check. Shared private helpers
 * bound strings by UTF-8 byte count, limit identities to a fixed ASCII character set and accept
 * avatars only as relative /api/v2/ paths. No state is kept between calls, so each method either
 * returns or throws.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Contracts;

public static class NativeDirectoryContract
{
    /// <summary>
    /// Compared with meta.contractVersion by exact, case-sensitive string equality.
    /// </summary>
    public const string Version = "native-read-directory.v1";
    /// <summary>
    /// Values accepted by ValidateContactState, matched ordinally, so "Active" is rejected.
    /// </summary>
    private static readonly string[] ContactStates = ["active", "archived", "spam", "all"];
    private static readonly string[] PresenceStates = ["available", "away", "busy", "offline"];

    /// <summary>
    /// Checks only the envelope, not the items. HasMore must be true exactly when NextCursor is
    /// present, so hasMore true with a null cursor fails. The cursor may be at most 4096 UTF-16
    /// characters. SnapshotAt only has to parse as a date.
    /// </summary>
    public static void Validate<T>(NativeDirectoryEnvelope<T> value)
    {
        if (!value.Success || value.Meta.ContractVersion != Version ||
            !DateTimeOffset.TryParse(value.Pagination.SnapshotAt, out _) ||
            value.Pagination.HasMore != (value.Pagination.NextCursor is not null) ||
            (value.Pagination.NextCursor?.Length ?? 0) > 4096)
        {
            throw new ContractViolationException("Native directory page is invalid.");
        }
    }

    public static void Validate(NativeDirectoryEnvelope<NativeContact> value, AuthorizedOrganizationContext context)
    {
        Validate(value);
        // Duplicates are rejected before any item is checked. Ordinal comparison means "A1" and
        // "a1" count as distinct.
        if (value.Data.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != value.Data.Count)
            throw new ContractViolationException("Native Contacts contain duplicate identities.");
        foreach (var item in value.Data)
        {
            RequireId(item.Id, "contact");
            // Several unrelated failures share this message: a foreign organization, an empty or
            // oversized name, an oversized company when present, an unsafe avatar, or a repeated
            // endpoint id.
            if (item.OrganizationId != context.OrganizationId || !Bounded(item.DisplayName, 320) ||
                (item.Company is not null && !Bounded(item.Company, 320)) || !SafeAvatar(item.AvatarUrl) ||
                item.Endpoints.Select(endpoint => endpoint.Id).Distinct(StringComparer.Ordinal).Count() != item.Endpoints.Count)
                throw new ContractViolationException("Native Contact crossed Organization scope.");
            foreach (var endpoint in item.Endpoints)
            {
                RequireId(endpoint.Id, "contact endpoint");
                // Unsupported or inactive endpoints are not skipped, so a single one fails the
                // whole page.
                var supported = endpoint.Kind is "phone" or "email";
                if (!supported || endpoint.Status != "active" ||
                    endpoint.VerificationState is not ("unverified" or "asserted" or "verified" or "failed") ||
                    !Bounded(endpoint.DisplayValue, 320))
                    throw new ContractViolationException("Native Contact endpoint is invalid.");
            }
        }
    }

    public static void Validate(NativeDirectoryEnvelope<NativeCrew> value, AuthorizedOrganizationContext context)
    {
        Validate(value);
        if (value.Data.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != value.Data.Count)
            throw new ContractViolationException("Native Crew contains duplicate identities.");
        foreach (var item in value.Data)
        {
            RequireId(item.Id, "crew");
            // The crew's icon label may be at most 8 UTF-8 bytes, and it needs at least one
            // member. LatestActivity is optional, and its preview is bounded only when it is
            // present.
            if (item.OrganizationId != context.OrganizationId || item.Type != "crew" ||
                !Bounded(item.DisplayName, 320) || !SafeAvatar(item.AvatarUrl) ||
                item.Icon.Kind != "initials" || !Bounded(item.Icon.Label, 8) || item.MemberCount < 1 ||
                item.ReadState.Scope != "viewer" || item.ReadState.UnreadCount < 0 ||
                item.LatestActivity is not null && !Bounded(item.LatestActivity.SafePreview, 1024))
                throw new ContractViolationException("Native Crew crossed membership scope.");
            // The thread id is validated first, so the exact-match path can only contain identity
            // characters. A trailing slash or query string on the path fails.
            if (item.Target is { } target)
            {
                RequireId(target.ThreadId, "internal thread");
                if (target.Path != $"/api/v2/internal-chat/threads/{target.ThreadId}/messages")
                    throw new ContractViolationException("Native Crew target changed.");
            }
        }
    }

    public static void Validate(InternalChatRecipientPage value, AuthorizedOrganizationContext context)
    {
        // Unlike the contact and crew overloads, this page has no duplicate-identity check.
        Validate(value.Success, value.Pagination);
        foreach (var item in value.Data)
        {
            if (item.Type is not ("direct" or "crew") || !Bounded(item.Name, 320) ||
                !Bounded(item.Subtitle, 160) || !SafeAvatar(item.AvatarUrl) ||
                item.ThreadId is not null && !ValidId(item.ThreadId))
                throw new ContractViolationException("Internal-chat recipient is invalid.");
            // Exactly one of UserId and CrewId is set. A direct recipient may not be the signed-in
            // user.
            if (item.Type == "direct")
            {
                if (item.UserId is null || !ValidId(item.UserId) || item.UserId == context.Session.UserId || item.CrewId is not null)
                    throw new ContractViolationException("Direct recipient crossed user scope.");
            }
            else if (item.CrewId is null || !ValidId(item.CrewId) || item.UserId is not null)
            {
                throw new ContractViolationException("Crew recipient is invalid.");
            }
        }
    }

    public static void Validate(InternalChatThread value, AuthorizedOrganizationContext context)
    {
        RequireId(value.Id, "internal thread");
        // A crew thread must carry a CrewId and a direct thread must not. The participants must be
        // non-empty and unique, and they must include the current session user.
        if (value.OrganizationId != context.OrganizationId || value.Type is not ("direct" or "crew") ||
            !Bounded(value.Title, 320) || value.UnreadCount < 0 || (value.Type == "crew") != (value.CrewId is not null) ||
            value.CrewId is not null && !ValidId(value.CrewId) || value.Participants.Count == 0 ||
            value.Participants.Select(item => item.UserId).Distinct(StringComparer.Ordinal).Count() != value.Participants.Count ||
            value.Participants.All(item => item.UserId != context.Session.UserId))
            throw new ContractViolationException("Internal-chat thread crossed membership scope.");
        foreach (var item in value.Participants)
        {
            RequireId(item.UserId, "participant");
            if (!Bounded(item.Name, 320) || !SafeAvatar(item.AvatarUrl) || !PresenceStates.Contains(item.Presence, StringComparer.Ordinal))
                throw new ContractViolationException("Internal-chat participant is invalid.");
        }
    }

    /// <summary>
    /// The threadId argument is passed to every message so that each must belong to the requested
    /// thread.
    /// </summary>
    public static void Validate(InternalChatMessagePage value, AuthorizedOrganizationContext context, string threadId)
    {
        Validate(value.Success, value.Pagination);
        if (value.Data.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != value.Data.Count)
            throw new ContractViolationException("Internal-chat page contains duplicate messages.");
        DateTimeOffset? previous = null;
        foreach (var item in value.Data)
        {
            Validate(item, threadId);
            // Timestamps must not decrease, but equal ones pass: 10:00 then 10:00 is accepted,
            // 10:00 then 09:59 throws.
            if (previous.HasValue && item.CreatedAt < previous.Value)
                throw new ContractViolationException("Internal-chat page is not chronological.");
            previous = item.CreatedAt;
        }
        _ = context.OrganizationId;
    }

    public static void Validate(InternalChatMessage value, string threadId)
    {
        RequireId(value.Id, "internal message");
        RequireId(value.SenderUserId, "message sender");
        // The embedded sender must agree with SenderUserId, and the body may be up to 16000 UTF-8
        // bytes.
        if (value.ThreadId != threadId || value.Sender.UserId != value.SenderUserId ||
            !Bounded(value.Sender.Name, 320) || !SafeAvatar(value.Sender.AvatarUrl) || !Bounded(value.Body, 16000) ||
            value.ReadReceipts.Select(item => item.UserId).Distinct(StringComparer.Ordinal).Count() != value.ReadReceipts.Count)
            throw new ContractViolationException("Internal-chat message is invalid.");
        foreach (var receipt in value.ReadReceipts) RequireId(receipt.UserId, "read receipt");
    }

    public static void Validate(InternalChatReadResult value, string threadId)
    {
        // An empty ReadMessageIds list passes, as long as the thread matches and the unread count
        // is not negative.
        if (value.ThreadId != threadId || value.UnreadCount < 0 ||
            value.ReadMessageIds.Distinct(StringComparer.Ordinal).Count() != value.ReadMessageIds.Count ||
            value.ReadMessageIds.Any(item => !ValidId(item)))
            throw new ContractViolationException("Internal-chat read result is invalid.");
    }

    public static void ValidateQuery(string value)
    {
        // The limit counts UTF-8 bytes, so 100 two-byte characters pass and 101 fail. An empty
        // query passes.
        if (Encoding.UTF8.GetByteCount(value) > 200 || value.Any(char.IsControl))
            throw new ContractViolationException("Directory query is invalid.");
    }

    public static void ValidateContactState(string value)
    {
        if (!ContactStates.Contains(value, StringComparer.Ordinal))
            throw new ContractViolationException("Contact state is invalid.");
    }

    public static void RequireIdempotencyKey(string value)
    {
        // Delegates so that directory and mail requests share one idempotency-key rule.
        MailProductContract.RequireIdempotencyKey(value);
    }

    private static void Validate(bool success, InternalChatPagination value)
    {
        // HasNextPage must equal Page < TotalPages. On page 2 of 3 it must be true, on page 3 of 3
        // false, and with TotalPages 0 on page 1 false.
        if (!success || value.Page < 1 || value.PerPage < 1 || value.PerPage > 200 ||
            value.TotalItems < 0 || value.TotalPages < 0 || value.HasNextPage != value.Page < value.TotalPages)
            throw new ContractViolationException("Internal-chat pagination is invalid.");
    }

    /// <summary>
    /// Null means no avatar and is accepted. Absolute URLs fail the relative parse, and fragments
    /// and ".." segments are refused.
    /// </summary>
    private static bool SafeAvatar(string? value) =>
        value is null || Uri.TryCreate(value, UriKind.Relative, out _) && value.StartsWith("/api/v2/", StringComparison.Ordinal) &&
        !value.Contains('#') && !value.Contains("..", StringComparison.Ordinal);

    /// <summary>
    /// Empty or whitespace-only text fails. The limit is in bytes, so "é" uses 2 of them.
    /// </summary>
    private static bool Bounded(string value, int maximumBytes) =>
        !string.IsNullOrWhiteSpace(value) && Encoding.UTF8.GetByteCount(value) <= maximumBytes;

    /// <summary>
    /// Length is counted in UTF-16 characters (1 to 200). IsAsciiLetterOrDigit excludes accented
    /// and other non-ASCII letters.
    /// </summary>
    private static bool ValidId(string value) =>
        value.Length is > 0 and <= 200 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or '-' or '~' or ':');

    private static void RequireId(string value, string kind)
    {
        if (!ValidId(value)) throw new ContractViolationException($"Invalid {kind} identity.");
    }
}

/// <summary>
/// JsonPropertyName maps each positional record property to its camelCase JSON field.
/// </summary>
public sealed record NativeDirectoryMeta(
    [property: JsonPropertyName("contractVersion")] string ContractVersion
);

public sealed record NativeDirectoryPagination(
    [property: JsonPropertyName("snapshotAt")] string SnapshotAt,
    [property: JsonPropertyName("nextCursor")] string? NextCursor,
    [property: JsonPropertyName("hasMore")] bool HasMore
);

/// <summary>
/// The envelope is generic over the item type, so the same shape carries NativeContact and
/// NativeCrew pages.
/// </summary>
public sealed record NativeDirectoryEnvelope<T>(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] IReadOnlyList<T> Data,
    [property: JsonPropertyName("meta")] NativeDirectoryMeta Meta,
    [property: JsonPropertyName("pagination")] NativeDirectoryPagination Pagination
);

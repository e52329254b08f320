/*
 * Reads and updates the current user's profile and avatar through LockedOperationExecutor, and
 * checks every response strictly before returning it. All three profile calls go through
 * InvokeAsync, which adds an If-Match header when an ETag is given, checks the envelope with
 * LockedApiShape.Parse, then checks each profile field's exact key set, lengths and characters.
 * LockedApiShape holds the shared checks: envelope and meta binding to the caller's organization
 * and authorization revision, exact property sets, opaque identifiers, revisions, paging inputs
 * and strong ETags. Any mismatch throws ContractViolationException instead of returning partial
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

public sealed class LockedProfileService
{
    /// <summary>
    /// Web defaults apply camelCase naming to request bodies such as the avatar attachment payload.
    /// </summary>
    private static readonly JsonSerializerOptions RequestJson = new(JsonSerializerDefaults.Web);
    private readonly LockedOperationExecutor _executor;

    public LockedProfileService(LockedOperationExecutor executor)
    {
        _executor = executor;
    }

    public Task<LockedETagged<LockedUserProfile>> ReadAsync(LockedOrganizationContext context,
        CancellationToken cancellationToken)
    {
        return InvokeAsync("profile.read", "user_profile.v1", context, null, null, cancellationToken);
    }

    /// <summary>
    /// Returns the bytes only when the response is binary and non-empty, its declared content
    /// length equals the byte count, and its content type starts with image/ in any case; a
    /// 2048-byte body declared as 2000 bytes fails.
    /// </summary>
    public async Task<byte[]> ReadAvatarAsync(LockedOrganizationContext context, string avatarId,
        CancellationToken cancellationToken)
    {
        LockedApiShape.RequireId(avatarId);
        using var response = await _executor.ExecuteAsync("avatar.content.read", new LockedOperationRequest(
            new Dictionary<string, string?> { ["avatarId"] = avatarId }, null, null, null), context, cancellationToken);
        if (response.Kind != LockedResponseKind.Binary || response.Bytes is not { Length: > 0 } ||
            response.ContentLength != response.Bytes.Length ||
            response.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
            throw new ContractViolationException("Avatar content is invalid.");
        return response.Bytes;
    }

    /// <summary>
    /// Sends the attachment id as a JSON body guarded by an If-Match precondition on currentETag;
    /// the returned profile carries the response's new ETag.
    /// </summary>
    public Task<LockedETagged<LockedUserProfile>> PutAvatarAsync(LockedOrganizationContext context,
        string attachmentId, string currentETag, CancellationToken cancellationToken)
    {
        LockedApiShape.RequireId(attachmentId);
        return InvokeAsync("profile.avatar.put", "user_profile_avatar_updated.v1", context,
            currentETag, JsonSerializer.SerializeToUtf8Bytes(new { attachmentId }, RequestJson), cancellationToken);
    }

    /// <summary>
    /// No body is sent; the If-Match ETag is the only input besides the context.
    /// </summary>
    public Task<LockedETagged<LockedUserProfile>> DeleteAvatarAsync(LockedOrganizationContext context,
        string currentETag, CancellationToken cancellationToken)
    {
        return InvokeAsync("profile.avatar.delete", "user_profile_avatar_removed.v1", context,
            currentETag, null, cancellationToken);
    }

    /// <summary>
    /// A null etag, as in a read, sends no headers; a non-null one must first pass the strong-ETag
    /// check. The schema must match both the response schema and meta.schema.
    /// </summary>
    private async Task<LockedETagged<LockedUserProfile>> InvokeAsync(string operation, string schema,
        LockedOrganizationContext context, string? etag, byte[]? body, CancellationToken cancellationToken)
    {
        Dictionary<string, string?>? headers = null;
        if (etag is not null)
        {
            LockedApiShape.RequireStrongETag(etag);
            headers = new Dictionary<string, string?> { ["If-Match"] = etag };
        }

        using var response = await _executor.ExecuteAsync(operation,
            new LockedOperationRequest(null, null, headers, body), context, cancellationToken);
        // data must contain exactly one key, profile, and false means meta must have no page
        // object.
        var data = LockedApiShape.Object(LockedApiShape.Parse(response, schema, context, false), "data",
            "profile");
        var profile = data.GetProperty("profile");
        // All seven keys must be present, even those whose value may be null; a missing or extra
        // key fails.
        LockedApiShape.Exact(profile, "department", "emailAddress", "extension", "location", "mobilePhone",
            "revision", "user");
        foreach (var name in new[] { "department", "location", "extension", "mobilePhone" })
        {
            var value = LockedApiShape.Nullable(profile, name);
            if (value is null) continue;
            // Caps are 32 characters for extension, 16 for mobilePhone and 160 for the others.
            // Department and location also allow 640 UTF-8 bytes, while the other two have a byte
            // cap equal to their character cap.
            var max = name == "extension" ? 32 : name == "mobilePhone" ? 16 : 160;
            var maxBytes = name is "department" or "location" ? 640 : max;
            // An empty string fails, so an absent value has to arrive as null, and every value
            // must be in Unicode Normalization Form C.
            if (value.Length is < 1 || value.Length > max ||
                System.Text.Encoding.UTF8.GetByteCount(value) > maxBytes ||
                !value.IsNormalized(NormalizationForm.FormC))
                throw new ContractViolationException("Profile field is invalid.");
            // A phone number is a plus sign, then a first digit from 1 to 9, then only ASCII
            // digits, 9 to 16 characters in all. +12345678901 passes with 12 characters;
            // +0123456789 fails on its first digit.
            if (name == "mobilePhone" && (value.Length < 9 || value[0] != '+' || value[1] is < '1' or > '9' ||
                    value.Skip(2).Any(c => !char.IsAsciiDigit(c))))
                throw new ContractViolationException("Profile mobile phone is invalid.");
            // Extensions may hold ASCII digits, space, # * , - ; and the letters A to D or X in
            // either case.
            if (name == "extension" && value.Any(c => !char.IsAsciiDigit(c) && c is not (' ' or '#' or '*' or
                    ',' or '-' or ';' or 'A' or 'a' or 'B' or 'b' or 'C' or 'c' or 'D' or 'd' or 'X' or 'x')))
                throw new ContractViolationException("Profile extension is invalid.");
        }
        var userElement = profile.GetProperty("user");
        // avatarId is optional. Its presence picks which exact key set is enforced, and when
        // present it must be a valid identifier, not null.
        var hasAvatar = userElement.TryGetProperty("avatarId", out _);
        LockedApiShape.Exact(userElement, hasAvatar ? new[] { "avatarId", "displayName", "userId" } :
            new[] { "displayName", "userId" });
        var user = new LockedDirectoryUser(LockedApiShape.Id(userElement, "userId"),
            LockedApiShape.Name(userElement, "displayName"),
            hasAvatar ? LockedApiShape.Id(userElement, "avatarId") : null);
        // Rejects a profile belonging to any user other than the one in context.
        if (user.UserId != context.UserId) throw new ContractViolationException("Profile crossed authenticated-user scope.");
        var emailAddress = LockedApiShape.Required(profile, "emailAddress");
        // The email check is structural only: at most 254 characters, exactly one @, not at either
        // end. Required has already rejected empty and whitespace values.
        if (emailAddress.Length > 254 || emailAddress.Count(x => x == '@') != 1 ||
            emailAddress.StartsWith('@') || emailAddress.EndsWith('@'))
            throw new ContractViolationException("Profile email address is invalid.");
        // The ETag is taken from the response and must be strong, so a response without one fails.
        return new LockedETagged<LockedUserProfile>(new LockedUserProfile(
            LockedApiShape.Revision(profile, "revision"), user, emailAddress),
            LockedApiShape.ResponseETag(response));
    }
}

/// <summary>
/// Static validators shared by the services; each throws ContractViolationException on any
/// deviation and otherwise returns the checked value.
/// </summary>
internal static class LockedApiShape
{
    /// <summary>
    /// The response must be JSON with the expected schema. Its root must have exactly data, meta
    /// and success, success must be literally true, and meta must be bound to the caller's
    /// organization and authorization revision. paged adds page to the required meta keys.
    /// </summary>
    public static JsonElement Parse(LockedOperationResponse response, string schema,
        LockedOrganizationContext context, bool paged = false)
    {
        if (response.Kind != LockedResponseKind.Json || response.Schema != schema || response.Bytes is null)
            throw new ContractViolationException("Locked Product API response is invalid.");
        using var document = JsonDocument.Parse(response.Bytes);
        var root = document.RootElement;
        Exact(root, "data", "meta", "success");
        if (root.GetProperty("success").ValueKind != JsonValueKind.True)
            throw new ContractViolationException("Locked Product API success envelope is invalid.");
        var meta = root.GetProperty("meta");
        Exact(meta, paged
            ? new[] { "authorizationRevision", "organizationId", "page", "requestId", "schema" }
            : new[] { "authorizationRevision", "organizationId", "requestId", "schema" });
        // The authorization revision is compared as text, so the canonical decimal form enforced
        // by Revision must match context's ToString output exactly.
        if (Required(meta, "schema") != schema
            || Required(meta, "organizationId") != context.OrganizationId
            || Revision(meta, "authorizationRevision") != context.AuthorizationRevision.ToString())
            throw new ContractViolationException("Locked Product API response crossed authorization scope.");
        RequireId(Required(meta, "requestId"));
        // Clone detaches the root from the document disposed at return, so callers can keep
        // reading it.
        return root.Clone();
    }

    /// <summary>
    /// Reads meta.page from a root parsed with paged set to true. The server's limit must echo the
    /// requested one, and the cursor obeys the same 4096-character, no CR or LF rule as
    /// RequirePageInput.
    /// </summary>
    public static LockedDirectoryPage<T> Page<T>(IReadOnlyList<T> items, JsonElement root, int requestedLimit)
    {
        var page = Object(root.GetProperty("meta"), "page", "limit", "nextCursor", "snapshotRevision");
        var limit = page.GetProperty("limit").GetInt32();
        var nextCursor = Nullable(page, "nextCursor");
        if (limit != requestedLimit || nextCursor?.Length > 4096 || nextCursor?.Contains('\r') == true ||
            nextCursor?.Contains('\n') == true)
            throw new ContractViolationException("Locked page binding is invalid.");
        return new LockedDirectoryPage<T>(items, Revision(page, "snapshotRevision"), nextCursor, limit);
    }

    public static Dictionary<string, string?> PageQuery(string? cursor, int limit)
    {
        var query = new Dictionary<string, string?> { ["limit"] = limit.ToString() };
        // A null cursor is left out of the query rather than sent empty.
        if (cursor is not null) query["cursor"] = cursor;
        return query;
    }

    public static void RequirePageInput(string? cursor, int limit)
    {
        // The limit must be 1 to 100. A cursor may be null but not empty, must be at most 4096
        // characters, and must contain no CR or LF.
        if (limit is < 1 or > 100 || cursor?.Length > 4096 || cursor is "" ||
            cursor?.Contains('\r') == true || cursor?.Contains('\n') == true)
            throw new ContractViolationException("Locked page request is invalid.");
    }

    /// <summary>
    /// GetProperty throws KeyNotFoundException when the child is missing; otherwise the child's key
    /// set must match exactly.
    /// </summary>
    public static JsonElement Object(JsonElement parent, string name, params string[] properties)
    {
        var value = parent.GetProperty(name);
        Exact(value, properties);
        return value;
    }

    /// <summary>
    /// Property names are compared as ordinal sets, so order does not matter but case does.
    /// </summary>
    public static void Exact(JsonElement value, params string[] properties)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(properties))
            throw new ContractViolationException("Locked Product API object shape is invalid.");
    }

    /// <summary>
    /// Null, non-string, empty and whitespace-only values all fail, and the message names the
    /// property.
    /// </summary>
    public static string Required(JsonElement value, string name)
    {
        var item = value.GetProperty(name);
        if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
            throw new ContractViolationException("Locked Product API " + name + " is invalid.");
        return item.GetString()!;
    }

    public static string Id(JsonElement value, string name)
    {
        var item = Required(value, name);
        RequireId(item);
        return item;
    }

    /// <summary>
    /// An explicit JSON null yields null; any other value must be a valid identifier.
    /// </summary>
    public static string? NullableId(JsonElement value, string name)
    {
        if (value.GetProperty(name).ValueKind == JsonValueKind.Null) return null;
        var item = Required(value, name);
        RequireId(item);
        return item;
    }

    /// <summary>
    /// Display names are capped at 160 UTF-16 characters and 640 UTF-8 bytes.
    /// </summary>
    public static string Name(JsonElement value, string name)
    {
        var item = Required(value, name);
        if (item.Length > 160 || System.Text.Encoding.UTF8.GetByteCount(item) > 640)
            throw new ContractViolationException("Display name is invalid.");
        return item;
    }

    /// <summary>
    /// Revisions are canonical positive decimal integers that fit in a ulong: digits only, no
    /// leading zero, not zero. 42 passes; 042 and 0 fail, and 18446744073709551616 fails to parse.
    /// </summary>
    public static string Revision(JsonElement value, string name)
    {
        var item = Required(value, name);
        if (item.Length > 20 || item.Any(x => !char.IsAsciiDigit(x)) || !ulong.TryParse(item, out var parsed) ||
            parsed == 0 || item[0] == '0')
            throw new ContractViolationException("Revision is invalid.");
        return item;
    }

    /// <summary>
    /// Only a string or null is accepted; numbers, booleans and objects fail.
    /// </summary>
    public static string? Nullable(JsonElement value, string name)
    {
        return value.GetProperty(name).ValueKind switch
        {
            JsonValueKind.String => value.GetProperty(name).GetString(),
            JsonValueKind.Null => null,
            _ => throw new ContractViolationException("Locked Product API " + name + " is invalid.")
        };
    }

    /// <summary>
    /// A string must parse as a DateTimeOffset and null yields null; any other kind fails.
    /// </summary>
    public static DateTimeOffset? NullableDate(JsonElement value, string name)
    {
        return value.GetProperty(name).ValueKind switch
        {
            JsonValueKind.String => value.GetProperty(name).GetDateTimeOffset(),
            JsonValueKind.Null => null,
            _ => throw new ContractViolationException("Locked Product API " + name + " is invalid.")
        };
    }

    public static void RequireId(string value)
    {
        // Opaque ids are 16 to 128 characters of ASCII letters, digits, underscore or hyphen.
        if (value.Length is < 16 or > 128 || value.Any(x => !char.IsAsciiLetterOrDigit(x) && x is not ('_' or '-')))
            throw new ContractViolationException("Opaque identifier is invalid.");
    }

    public static string ResponseETag(LockedOperationResponse response)
    {
        if (response.ETag is null) throw new ContractViolationException("Required ETag is absent.");
        RequireStrongETag(response.ETag);
        return response.ETag;
    }

    public static void RequireStrongETag(string value)
    {
        // Only a strong entity tag of at most 130 characters passes. "abc" in quotes passes, while
        // W/"abc", unparsable text and * fail.
        if (value.Length > 130 || !EntityTagHeaderValue.TryParse(value, out var parsed) ||
            parsed.IsWeak || parsed.Tag == "*")
            throw new ContractViolationException("A strong ETag is required.");
    }
}

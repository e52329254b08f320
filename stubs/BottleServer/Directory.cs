// Stand-in: the organization's people: its members (the signed-in user and the teammates the
// stand-in was started with) and crews, as the directory panes and the internal-chat recipient
// picker list them, and the signed-in user's profile and avatar.
using System.Globalization;

namespace BottleServer;

/// <summary>A user's profile as stored: the avatar, once set, is an image kept by the stand-in.</summary>
internal sealed class StoredProfile
{
    public ulong Revision { get; set; } = 1;
    public string? AvatarId { get; set; }
}

internal sealed record StoredAvatar(string AvatarId, string ContentType, byte[] Bytes);

public sealed partial class StandInState
{
    internal Dictionary<string, StoredProfile> Profiles { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredAvatar> Avatars { get; } = new(StringComparer.Ordinal);
    /// <summary>Counts every change to people, chat and notifications; list snapshots carry it.</summary>
    internal ulong PeopleRevision { get; set; } = 1;

    /// <summary>Everyone in the organizations: the user and the teammates.</summary>
    internal IEnumerable<StandInUser> Members => new[] { Options.User }.Concat(Options.Teammates);

    internal StandInUser Member(string userId) =>
        Members.FirstOrDefault(x => x.UserId == userId) ?? throw new LockedError(404, "resource_not_found", "No such user.");

    internal StoredProfile Profile(string userId)
    {
        if (!Profiles.TryGetValue(userId, out var profile)) Profiles[userId] = profile = new StoredProfile();
        return profile;
    }

    /// <summary>Stores an image as the user's avatar and returns its avatar id.</summary>
    internal string StoreAvatar(string userId, string contentType, byte[] bytes)
    {
        var avatar = new StoredAvatar(NewId("avt_"), contentType, bytes);
        Avatars[avatar.AvatarId] = avatar;
        var profile = Profile(userId);
        if (profile.AvatarId is { } old) Avatars.Remove(old);
        profile.AvatarId = avatar.AvatarId;
        profile.Revision++;
        PeopleRevision++;
        return avatar.AvatarId;
    }
}

internal static class People
{
    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["directory.teammate.list"] = Teammates;
        handlers["directory.crew.list"] = Crews;
        handlers["profile.read"] = ReadProfile;
        handlers["avatar.content.read"] = ReadAvatar;
        handlers["profile.avatar.put"] = call => ChangeAvatar(call, true);
        handlers["profile.avatar.delete"] = call => ChangeAvatar(call, false);
    }

    public static object User(StandInState state, StandInUser user) =>
        new { userId = user.UserId, displayName = user.DisplayName, avatarId = state.Profile(user.UserId).AvatarId };

    private static bool Matches(LockedCall call, string name) =>
        !call.Query.TryGetValue("query", out var query) || name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);

    private static LockedReply Teammates(LockedCall call)
    {
        var session = call.RequireSession();
        var all = call.State.Members.Where(x => x.UserId != session.User.UserId && Matches(call, x.DisplayName))
            .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
        var page = Pages.Cut(call, all, call.State.PeopleRevision);
        return new LockedReply(200, new { teammates = page.Items.Select(x => User(call.State, x)) }, session, Meta: page.MetaBlock);
    }

    private static LockedReply Crews(LockedCall call)
    {
        var session = call.RequireSession();
        var all = call.State.Options.Crews.Where(x => Matches(call, x.DisplayName))
            .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
        var page = Pages.Cut(call, all, call.State.PeopleRevision);
        return new LockedReply(200, new { crews = page.Items.Select(x => new { crewId = x.CrewId, displayName = x.DisplayName, memberCount = x.MemberUserIds.Count }) },
            session, Meta: page.MetaBlock);
    }

    private static string ProfileETag(StandInUser user, StoredProfile profile) =>
        StandInState.Tag("profile", user.UserId, profile.Revision);

    /// <summary>Sets the avatar from an uploaded image attachment, or removes it.</summary>
    private static LockedReply ChangeAvatar(LockedCall call, bool set)
    {
        var session = call.RequireSession();
        var state = call.State;
        var profile = state.Profile(session.User.UserId);
        call.RequireIfMatch(ProfileETag(session.User, profile));
        if (set)
        {
            var id = LockedCall.Text(call.RequireBody("attachmentId"), "attachmentId");
            if (!state.Attachments.TryGetValue(id, out var attachment) || attachment.OrganizationId != session.ActiveOrganizationId
                || !attachment.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                throw new LockedError(422, "validation_failed", "The avatar must be an uploaded image.");
            state.StoreAvatar(session.User.UserId, attachment.ContentType, attachment.Bytes);
        }
        else
        {
            if (profile.AvatarId is { } old) state.Avatars.Remove(old);
            profile.AvatarId = null;
            profile.Revision++;
            state.PeopleRevision++;
        }
        return ReadProfile(call);
    }

    private static LockedReply ReadProfile(LockedCall call)
    {
        var session = call.RequireSession();
        var user = session.User;
        var profile = call.State.Profile(user.UserId);
        var email = user.EmailAddress ?? throw new LockedError(503, "temporarily_unavailable", "The user has no email address.");
        var userPart = new Dictionary<string, object?> { ["userId"] = user.UserId, ["displayName"] = user.DisplayName };
        if (profile.AvatarId is not null) userPart["avatarId"] = profile.AvatarId;
        var revision = profile.Revision.ToString(CultureInfo.InvariantCulture);
        return new LockedReply(200, new
        {
            profile = new
            {
                revision, user = userPart, emailAddress = email,
                department = (string?)null, location = (string?)null, extension = (string?)null, mobilePhone = (string?)null,
            },
        }, session, ProfileETag(user, profile));
    }

    /// <summary>The image bytes, answered raw (not in the JSON envelope).</summary>
    private static LockedReply ReadAvatar(LockedCall call)
    {
        call.RequireSession();
        if (!call.State.Avatars.TryGetValue(call.Path["avatarId"], out var avatar))
            throw new LockedError(404, "resource_not_found", "No such avatar.");
        return new LockedReply(200, Raw: new RawContent(avatar.ContentType, avatar.Bytes));
    }
}

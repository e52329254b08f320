// Stand-in: the in-memory state of the stand-in Bottle server. Nothing here is the real service;
// every answer the stand-in gives is computed from what is stored here.
using System.Security.Cryptography;
using System.Text;

namespace BottleServer;

public sealed record StandInUser(string UserId, string DisplayName, string? EmailAddress = null);

/// <summary>A crew of the organization: a named group of its members.</summary>
public sealed record StandInCrew(string CrewId, string DisplayName, IReadOnlyList<string> MemberUserIds);

public sealed record StandInOrganization(string OrganizationId, string DisplayName);

/// <summary>A communication account (an SMS number or a mailbox) of one organization.</summary>
public sealed record StandInCommunicationAccount(string CommunicationAccountId, string OrganizationId, string Type)
{
    /// <summary>The mailbox address or E.164 number.</summary>
    public required string Address { get; init; }
    public string? DisplayName { get; init; }
}

/// <summary>
/// Who the browser sign-in page signs in, and what that user may do in each organization.
/// </summary>
public sealed class StandInOptions
{
    public StandInUser User { get; init; } = new("user_stand_in_0001", "Stand-in User");
    public IReadOnlyList<StandInOrganization> Organizations { get; init; } = [new("org_stand_in_0001", "Stand-in Organization")];
    public IReadOnlyList<string> Permissions { get; init; } =
    [
        "communications_read", "communications_send_sms", "communications_send_email",
        "communications_manage_workflow", "communications_manage_templates",
        "communications_disclose_content", "communications_disclose_recording", "communications_disclose_transcript",
        "contacts_read", "contacts_write", "internal_chat_read", "internal_chat_write", "mail_read", "mail_compose",
    ];
    public IReadOnlyList<string> Capabilities { get; init; } =
    [
        "all_communications", "native_omnichannel", "omnichannel_notifications", "live_compose",
        "internal_chat", "mail_read", "mail_compose",
    ];
    public IReadOnlyList<StandInCommunicationAccount> CommunicationAccounts { get; init; } = [];
    /// <summary>The other members of the organizations; the start page signs one in with <c>?user=ID</c>.</summary>
    public IReadOnlyList<StandInUser> Teammates { get; init; } = [];
    public IReadOnlyList<StandInCrew> Crews { get; init; } = [];
    /// <summary>Where make-cert.sh left server.crt and server.key.</summary>
    public string CertificateDirectory { get; init; } =
        Environment.GetEnvironmentVariable("BOTTLE_STAND_IN_CERT_DIR") is { Length: > 0 } dir ? dir : "/var/lib/bottle-stand-in";

    /// <summary>
    /// Reads <c>--user ID:NAME</c> or <c>--user ID:NAME:EMAIL</c> and repeated <c>--organization ID:NAME</c> from the command line.
    /// </summary>
    public static StandInOptions FromArgs(string[] args)
    {
        StandInUser? user = null;
        var organizations = new List<StandInOrganization>();
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--user") user = Pair(args[++i], (id, name) => name.Split(':', 2) is [var shown, var email] ? new StandInUser(id, shown, email) : new StandInUser(id, name));
            else if (args[i] == "--organization") organizations.Add(Pair(args[++i], (id, name) => new StandInOrganization(id, name)));
        }
        var defaults = new StandInOptions();
        return new StandInOptions
        {
            User = user ?? defaults.User,
            Organizations = organizations.Count > 0 ? organizations : defaults.Organizations,
        };
    }

    private static T Pair<T>(string value, Func<string, string, T> make)
    {
        var parts = value.Split(':', 2);
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            throw new ArgumentException($"Expected ID:NAME, got '{value}'.");
        return make(parts[0], parts[1]);
    }
}

internal enum TransactionState { Pending, Approved, Consumed }

internal sealed class NativeTransaction
{
    public required string TransactionId { get; init; }
    public required string HandoffProof { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public TransactionState State { get; set; }
    public StandInUser? User { get; set; }
    public IReadOnlyList<StandInOrganization> Organizations { get; set; } = [];
}

/// <summary>An accept or refresh attempt of a session, kept until the client acknowledges it.</summary>
internal sealed record SessionAttempt(string OperationId, string IdempotencyKey, string ReplayKey);

/// <summary>The account selection of a session, as the session admission operations report it.</summary>
internal sealed record AccountSelection(string Id, string Type, string OrganizationId, string? CommunicationAccountId);

internal sealed class NativeSession
{
    public required string SessionId { get; init; }
    public required StandInUser User { get; init; }
    public required IReadOnlyList<StandInOrganization> Organizations { get; init; }
    public string? ActiveOrganizationId { get; set; }
    public ulong Revision { get; set; } = 1;
    public ulong AuthorizationRevision { get; set; } = 1;
    /// <summary>Set once the client accepts the long-lived session contract.</summary>
    public bool LongLived { get; set; }
    /// <summary>End of a finite session; null once long-lived.</summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public string AccessToken { get; set; } = "";
    public DateTimeOffset AccessTokenExpiresAt { get; set; }
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset? RefreshTokenExpiresAt { get; set; }
    public bool Revoked { get; set; }
    public IReadOnlyList<string> Permissions { get; set; } = [];
    public IReadOnlyList<string> Capabilities { get; set; } = [];
    public AccountSelection? Selection { get; set; }
    /// <summary>Cache installations, keyed by organization and client id.</summary>
    public HashSet<(string OrganizationId, string ClientId)> Installations { get; } = [];
    public List<SessionAttempt> Attempts { get; } = [];

    public string ScopeState => ActiveOrganizationId is null ? "scope_selection_required" : "selected";

    /// <summary>A strong tag that changes with every revision of the session.</summary>
    public string ETag => StandInState.Tag("session", SessionId, Revision);
}

/// <summary>A stored answer to an Idempotency-Key, replayed for the same request.</summary>
internal sealed record StoredReply(string Fingerprint, int Status, byte[]? Body, string? ETag);

public sealed partial class StandInState
{
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromSeconds(900);
    public static readonly TimeSpan FiniteSessionLifetime = TimeSpan.FromDays(30);
    public static readonly TimeSpan TransactionLifetime = TimeSpan.FromMinutes(10);

    internal object Gate { get; } = new();
    public StandInOptions Options { get; }
    internal Dictionary<string, NativeTransaction> Transactions { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, NativeSession> Sessions { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, NativeSession> AccessTokens { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, NativeSession> RefreshTokens { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredReply> Replies { get; } = new(StringComparer.Ordinal);

    public StandInState(StandInOptions options) => Options = options;

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    internal static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>An opaque id: the prefix and 22 URL-safe characters.</summary>
    internal static string NewId(string prefix) => prefix + Base64Url(RandomNumberGenerator.GetBytes(16));

    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>A strong entity tag that changes with every revision of what the key names.</summary>
    internal static string Tag(string kind, string key, ulong revision) => "\"" + kind + "_" + Hash(key + ":" + revision)[..32] + "\"";

    /// <summary>The session a current access (or refresh) token belongs to; refuses an unknown, revoked or expired one.</summary>
    internal NativeSession SessionOf(string? token, bool refresh = false)
    {
        var tokens = refresh ? RefreshTokens : AccessTokens;
        if (token is null || !tokens.TryGetValue(token, out var session) || session.Revoked)
            throw new LockedError(401, "authentication_required", "The credential is not current.");
        var tokenEnd = refresh ? session.RefreshTokenExpiresAt : session.AccessTokenExpiresAt;
        if (tokenEnd is { } end && end <= Now || session.ExpiresAt is { } sessionEnd && sessionEnd <= Now)
            throw new LockedError(401, "session_expired", "The credential has expired.");
        return session;
    }

    /// <summary>Issues a new access and refresh token pair for the session and forgets the old pair.</summary>
    internal void IssueTokens(NativeSession session)
    {
        AccessTokens.Remove(session.AccessToken);
        RefreshTokens.Remove(session.RefreshToken);
        // 48 and 64 random bytes give the 64 and 86 URL-safe characters the client expects.
        session.AccessToken = Base64Url(RandomNumberGenerator.GetBytes(48));
        session.RefreshToken = Base64Url(RandomNumberGenerator.GetBytes(64));
        var accessEnd = Now + AccessLifetime;
        if (session.ExpiresAt is { } end && end <= accessEnd) accessEnd = end - TimeSpan.FromSeconds(1);
        session.AccessTokenExpiresAt = accessEnd;
        session.RefreshTokenExpiresAt = session.LongLived ? null : session.ExpiresAt;
        AccessTokens[session.AccessToken] = session;
        RefreshTokens[session.RefreshToken] = session;
    }

    internal void Revoke(NativeSession session)
    {
        session.Revoked = true;
        AccessTokens.Remove(session.AccessToken);
        RefreshTokens.Remove(session.RefreshToken);
        foreach (var attempt in session.Attempts) Replies.Remove(attempt.ReplayKey);
        session.Attempts.Clear();
    }

    /// <summary>Puts the session in the organization: its permissions and capabilities follow.</summary>
    internal void Enter(NativeSession session, string organizationId)
    {
        session.ActiveOrganizationId = organizationId;
        session.Permissions = Options.Permissions;
        session.Capabilities = Options.Capabilities;
        session.Selection = null;
    }
}

/*
 * Small state holders for a Windows client, each driven by caller-supplied `now` values and by
 * calls reporting how a request ended. Message visibility is timed and batched for reporting, with
 * one batch in flight and a backoff after failures. A conversation-opening signal fires once after
 * sustained activity. Notification-center refreshes are serialized and ordered by change sequence,
 * and a purge cancels them. Launch routes and cached items are bound to an organization context
 * and dropped when it changes. Build metadata is checked once and then formatted for display and
 * copying.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

/// <summary>
/// Callers feed visibility through Update and poll Next; they must answer each batch with
/// Succeeded, Rejected or Failed so the pending slot moves on.
/// </summary>
public sealed class MessageVisibilityObservations
{
    /// <summary>
    /// Id to the time it became visible in its current unbroken stretch; ids that leave view lose
    /// their entry.
    /// </summary>
    private readonly Dictionary<string, long> _visibleSince = new(StringComparer.Ordinal);
    /// <summary>
    /// Never cleared, so each id is reported successfully at most once per instance.
    /// </summary>
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    private readonly Func<string> _newKey;
    private bool _active;
    /// <summary>
    /// At most one batch is in flight; Next hands it back until it resolves or goes stale.
    /// </summary>
    private Batch? _pending;
    private long _nextAttemptAt;

    public MessageVisibilityObservations(Func<string>? newKey = null) =>
        _newKey = newKey ?? (() => "windows_observation_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Going inactive drops all timers but keeps the pending batch and the reported set.
    /// </summary>
    public void Update(IEnumerable<string> visibleIds, bool active, long now)
    {
        _active = active;
        if (!active)
        {
            _visibleSince.Clear();
            return;
        }
        var visible = visibleIds.ToHashSet(StringComparer.Ordinal);
        // The keys are copied to an array first, because removing entries while enumerating Keys
        // would throw.
        foreach (var id in _visibleSince.Keys.Where(id => !visible.Contains(id)).ToArray())
            _visibleSince.Remove(id);
        // TryAdd keeps the earlier timestamp for ids that stay visible, so their stretch keeps
        // counting.
        foreach (var id in visible)
            _visibleSince.TryAdd(id, now);
    }

    /// <summary>
    /// Returns null while inactive or before the backoff time.
    /// </summary>
    public Batch? Next(long now)
    {
        if (!_active || now < _nextAttemptAt)
            return null;
        if (_pending is { } active)
        {
            // Within 300000 of its start the same batch, with the same key, is returned again.
            if (now - active.StartedAt < 300000)
                return active;
            // A stale batch's still-visible ids restart their timers, so they must stay in view
            // another 1000 before they qualify again.
            foreach (var id in active.Ids)
                if (_visibleSince.ContainsKey(id))
                    _visibleSince[id] = now;
            _pending = null;
        }
        // An id becomes eligible after 1000 of visibility. For example, if it was seen at 1000, it
        // is excluded at 1900 and included at 2000. Ids are sorted ordinally and capped at 100 per
        // batch.
        var ids = _visibleSince
            .Where(x => !_reported.Contains(x.Key) && now - x.Value >= 1000)
            .Select(x => x.Key)
            .Order(StringComparer.Ordinal)
            .Take(100)
            .ToArray();
        // Each new batch gets a fresh key and becomes the pending one.
        return ids.Length == 0 ? null : _pending = new Batch(ids, _newKey(), now);
    }

    public void Succeeded(Batch batch)
    {
        // The reference check makes results for an older batch object do nothing.
        if (!ReferenceEquals(batch, _pending))
            return;
        _reported.UnionWith(batch.Ids);
        _pending = null;
        _nextAttemptAt = 0;
    }

    /// <summary>
    /// For example, 400 and 404 are definitive, while 408, 425, 429 and any 5xx are not.
    /// </summary>
    public static bool IsDefinitiveRejection(int status) =>
        status is >= 400 and < 500
            and not 408 and not 425 and not 429;

    /// <summary>
    /// A rejection drops the batch without marking its ids as reported. It restarts every visible
    /// id's timer, so each must stay in view another 1000 before it is offered again.
    /// </summary>
    public void Rejected(Batch batch, long now)
    {
        if (!ReferenceEquals(batch, _pending))
            return;
        _pending = null;
        _nextAttemptAt = 0;
        foreach (var id in _visibleSince.Keys.ToArray())
            _visibleSince[id] = now;
    }

    public void Failed(Batch batch, long now)
    {
        // The batch stays pending, so after 5000 Next returns the same batch, provided it is still
        // younger than 300000.
        if (ReferenceEquals(batch, _pending))
            _nextAttemptAt = now + 5000;
    }

    public sealed record Batch(IReadOnlyList<string> Ids, string Key, long StartedAt);
}

/// <summary>
/// Ready turns true once activity has lasted 1000, the retry time has passed and no success has
/// been recorded. After Succeeded it stays false for the life of the instance.
/// </summary>
public sealed class ConversationOpeningClock
{
    private long? _since;
    private long _retryAt;
    private bool _complete;

    public bool Ready(bool active, long now)
    {
        if (!active)
        {
            // Inactivity resets the start, so the 1000 must pass again without a break.
            _since = null;
            return false;
        }
        _since ??= now;
        return !_complete && now - _since.Value >= 1000 && now >= _retryAt;
    }

    public void Succeeded() => _complete = true;

    public void Failed(long now) => _retryAt = now + 5000;
}

public sealed record NotificationCenterSnapshot(
    IReadOnlyList<NotificationCenterItem> Items,
    int UnreadCount,
    long ChangeSequence,
    bool ScopePurged = false);

public sealed class NotificationCenterConvergence
{
    private INotificationCenterService _service;
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private long _lastChangeSequence;
    private long _purgeEpoch;

    public NotificationCenterConvergence(INotificationCenterService service) => _service = service;

    public event Action<NotificationCenterSnapshot>? Changed;

    public async Task<NotificationCenterSnapshot?> RefreshAsync(
        AuthorizedOrganizationContext context,
        long changeSequence,
        CancellationToken cancellationToken)
    {
        // A negative sequence throws before the lock is taken.
        if (changeSequence < 0)
            throw new ContractViolationException("Notification change sequence is invalid.");
        // The semaphore lets only one refresh run at a time, so sequence checks and events do not
        // interleave.
        await _refresh.WaitAsync(cancellationToken);
        try
        {
            // Zero always refreshes. A positive sequence no greater than the last one is stale;
            // for example, with last 7, an incoming 7 returns null.
            if (changeSequence > 0 && changeSequence <= _lastChangeSequence)
                return null;
            // The epoch is read before the request so a Purge during the await can be detected
            // afterwards.
            var epoch = Interlocked.Read(ref _purgeEpoch);
            var page = await _service.ListPageAsync(context, "all", null, cancellationToken);
            // The check applies only when the first page is complete: the unseen count must then
            // equal the number of unread items on it.
            if (page.UnseenCount != page.Items.Count(item => item.State == "unread") && page.NextCursor is null)
                throw new ContractViolationException("Notification count did not converge with its complete first page.");
            // A purge during the page request discards the result; it belongs to the purged scope.
            if (epoch != Interlocked.Read(ref _purgeEpoch))
                return null;
            // Max keeps the sequence from going down, so a zero-sequence refresh leaves it
            // unchanged.
            _lastChangeSequence = Math.Max(_lastChangeSequence, changeSequence);
            var snapshot = new NotificationCenterSnapshot(page.Items, page.UnseenCount, _lastChangeSequence);
            Changed?.Invoke(snapshot);
            return snapshot;
        }
        finally
        {
            _refresh.Release();
        }
    }

    /// <summary>
    /// Purge does not take the semaphore. Bumping the epoch makes any in-flight refresh return
    /// null, and resetting the sequence lets the next positive sequence through.
    /// </summary>
    public void Purge()
    {
        Interlocked.Increment(ref _purgeEpoch);
        _lastChangeSequence = 0;
        // Subscribers get an empty snapshot flagged ScopePurged.
        Changed?.Invoke(new NotificationCenterSnapshot(Array.Empty<NotificationCenterItem>(), 0, 0, true));
    }
}

public sealed class NotificationLaunchCoordinator
{
    private readonly HashSet<string> _accepted = new(StringComparer.Ordinal);
    private NativeNotificationRoute? _pending;

    public static string DecodeOpaqueNotificationId(string? arguments)
    {
        // Only "notificationId=<id>" is accepted, at most 256 characters long and without &, ? or
        // #.
        if (string.IsNullOrEmpty(arguments) || arguments.Length > 256
            || !arguments.StartsWith("notificationId=", StringComparison.Ordinal)
            || arguments.IndexOf('&') >= 0 || arguments.IndexOf('?') >= 0 || arguments.IndexOf('#') >= 0)
            throw new ContractViolationException("Notification activation arguments are outside the closed schema.");
        // 15 is the length of "notificationId=", so "notificationId=abc" yields "abc".
        var id = arguments[15..];
        ClientDeviceContract.RequireIdentifier(id, "notification");
        return id;
    }

    public bool Accept(
        NotificationCenterItem notification,
        AuthorizedOrganizationContext context)
    {
        // The key pairs id with revision, so a new revision of the same notification is accepted
        // again. A duplicate returns false and leaves the pending route alone.
        var key = $"{notification.Id}:{notification.Revision}";
        if (!_accepted.Add(key))
            return false;
        _pending = NotificationCenterContract.Resolve(notification, context.OrganizationId);
        return true;
    }

    /// <summary>
    /// Each route is handed out once. An organization mismatch clears both the route and the
    /// accepted keys before throwing.
    /// </summary>
    public NativeNotificationRoute? Consume(AuthorizedOrganizationContext context)
    {
        if (_pending is null)
            return null;
        if (_pending.OrganizationId != context.OrganizationId)
        {
            Purge();
            throw new SessionGateException("Pending notification route belongs to another Organization.");
        }
        var route = _pending;
        _pending = null;
        return route;
    }

    public void Purge()
    {
        _pending = null;
        _accepted.Clear();
    }
}

/// <summary>
/// Items are readable only under the exact context that stored them. Any mismatch empties the
/// cache.
/// </summary>
public sealed class OrganizationScopedCache<T>
{
    private AuthorizedOrganizationContext? _context;
    private IReadOnlyList<T> _items = Array.Empty<T>();

    public IReadOnlyList<T> Read(AuthorizedOrganizationContext context)
    {
        // A read with no stored context also purges and throws.
        RequireSameContext(context);
        return _items;
    }

    public void Replace(AuthorizedOrganizationContext context, IReadOnlyList<T> items)
    {
        if (_context is not null && !SameContext(_context, context))
            Purge();
        _context = context;
        // ToArray copies the list, so later changes to the caller's list do not reach the cache.
        _items = items.ToArray();
    }

    /// <summary>
    /// Under an equal context the items are kept. Under a different one the cache is emptied and
    /// the new context adopted, so later reads return an empty list instead of throwing.
    /// </summary>
    public void Reauthorize(AuthorizedOrganizationContext context)
    {
        if (_context is not null && !SameContext(_context, context))
            Purge();
        _context = context;
    }

    public void Purge()
    {
        _items = Array.Empty<T>();
        _context = null;
    }

    private void RequireSameContext(AuthorizedOrganizationContext context)
    {
        if (_context is null || !SameContext(_context, context))
        {
            Purge();
            throw new SessionGateException("Cached communications are outside the current authorization namespace.");
        }
    }

    /// <summary>
    /// Contexts match only when the organization id, the authorization revision and the cache
    /// generation are all equal.
    /// </summary>
    private static bool SameContext(
        AuthorizedOrganizationContext left,
        AuthorizedOrganizationContext right) =>
        StringComparer.Ordinal.Equals(left.OrganizationId, right.OrganizationId)
        && left.AuthorizationRevision == right.AuthorizationRevision
        && StringComparer.Ordinal.Equals(left.CacheGeneration, right.CacheGeneration);
}

/// <summary>
/// The constructor is private, so every instance passes Create's checks.
/// </summary>
public sealed class ProductBuildDiagnostics
{
    /// <summary>
    /// Exactly 40 lowercase hex characters.
    /// </summary>
    private static readonly Regex RevisionPattern = new("^[0-9a-f]{40}$", RegexOptions.CultureInvariant);

    private ProductBuildDiagnostics(
        string productName,
        string environmentName,
        string distributionChannel,
        string productVersion,
        int buildNumber,
        string packageVersion,
        string gitRevision,
        bool gitDirty,
        string architecture)
    {
        ProductName = productName;
        EnvironmentName = environmentName;
        DistributionChannel = distributionChannel;
        ProductVersion = productVersion;
        BuildNumber = buildNumber;
        PackageVersion = packageVersion;
        GitRevision = gitRevision;
        GitDirty = gitDirty;
        Architecture = architecture;
    }

    public string ProductName { get; }
    public string EnvironmentName { get; }
    public string DistributionChannel { get; }
    public string ProductVersion { get; }
    public int BuildNumber { get; }
    public string PackageVersion { get; }
    public string GitRevision { get; }
    public bool GitDirty { get; }
    public string Architecture { get; }
    public string DisplayVersion => $"Version {ProductVersion} · build {BuildNumber}";
    public string DisplayPackageVersion => $"Package {PackageVersion}";
    public string DisplayEnvironment => $"Environment {EnvironmentName}";
    public string DisplayDistributionChannel => "Channel " + DistributionChannel switch
    {
        "LocalDevelopment" => "Local development",
        "ProtectedCandidate" => "Protected candidate",
        "PrivateSideload" => "Private sideload",
        "DirectDownload" => "Direct download",
        "StorePrivateAudience" => "Store private audience",
        "StorePackageFlight" => "Store package flight",
        _ => throw new InvalidOperationException("Bottle Beta distribution channel is inconsistent.")
    };
    /// <summary>
    /// The [..12] slice relies on Create: any revision other than "unavailable" is 40 hex
    /// characters.
    /// </summary>
    public string DisplayRevision => GitRevision == "unavailable"
        ? "Revision unavailable · local/dirty build"
        : $"Revision {GitRevision[..12]}{(GitDirty ? " · local/dirty build" : string.Empty)}";

    public string CopyText => string.Join(
        "\n",
        "Bottle Beta diagnostics",
        $"Environment: {EnvironmentName}",
        $"Distribution channel: {DistributionChannel}",
        $"Product version: {ProductVersion}",
        $"Build: {BuildNumber}",
        $"Package version: {PackageVersion}",
        $"Revision: {GitRevision}",
        $"Revision state: {(GitDirty ? "local/dirty" : "clean")}",
        "Platform: Windows Desktop",
        $"Architecture: {Architecture}");

    public static ProductBuildDiagnostics Create(
        string productName,
        string environmentName,
        string distributionChannel,
        string productVersion,
        int buildNumber,
        string packageVersion,
        string gitRevision,
        bool gitDirty,
        string architecture)
    {
        if (productName != "Bottle Beta"
            || environmentName != "Beta"
            || distributionChannel is not (
                "LocalDevelopment"
                or "ProtectedCandidate"
                or "PrivateSideload"
                or "DirectDownload"
                or "StorePrivateAudience"
                or "StorePackageFlight")
            || buildNumber is < 0 or > ushort.MaxValue
            || !Version.TryParse(productVersion, out var product)
            || product.Major < 0 || product.Minor < 0 || product.Build < 0 || product.Revision != -1
            || !Version.TryParse(packageVersion, out var package)
            || package.Major != product.Major || package.Minor != product.Minor
            || package.Build != product.Build || package.Revision != buildNumber
            || architecture is not ("x64" or "arm64"))
            throw new InvalidOperationException("Bottle Beta build metadata is inconsistent.");
        // "unavailable" is accepted only for a dirty build, so "unavailable" with gitDirty false
        // throws.
        if (!RevisionPattern.IsMatch(gitRevision) && (gitRevision != "unavailable" || !gitDirty))
            throw new InvalidOperationException("Bottle Beta revision metadata is inconsistent.");
        return new ProductBuildDiagnostics(
            productName,
            environmentName,
            distributionChannel,
            productVersion,
            buildNumber,
            packageVersion,
            gitRevision,
            gitDirty,
            architecture);
    }
}

/// <summary>
/// A stored response body with its optional ETag and the time it was saved.
/// </summary>
public sealed record CachedResponse(byte[] Bytes, string? ETag, DateTimeOffset StoredAt);

/*
 * Decides whether each semantic push delivery is new, within one authorization scope made of
 * organization, revision, cache generation and device. Reauthorize sets the scope and must run
 * before Apply. A changed scope, a disabled policy or a mismatched delivery clears all stored
 * positions. Apply returns Ignore for an expired availability notice or a stale position;
 * otherwise it records the position and returns Withdraw or Refresh.
 */
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

public sealed class SemanticPushConvergence
{
    private Scope? _scope;
    /// <summary>
    /// The last accepted position per NotificationId, keyed ordinally.
    /// </summary>
    private readonly Dictionary<string, Position> _positions = new(StringComparer.Ordinal);

    public void Reauthorize(AuthorizedOrganizationContext context, WindowsSemanticPushFeaturePolicy featurePolicy)
    {
        RequireEnabled(featurePolicy);
        RequireAuthority(context);
        var next = ContextScope(context);
        // Record equality compares all four fields, so a change to any of them drops the old
        // positions, which could otherwise suppress deliveries in the new scope.
        if (_scope != next) Purge();
        _scope = next;
    }

    public SemanticPushAction Apply(
        AuthorizedOrganizationContext context,
        WindowsSemanticPushFeaturePolicy featurePolicy,
        SemanticPushDelivery delivery,
        DateTimeOffset now)
    {
        RequireEnabled(featurePolicy);
        RequireAuthority(context);
        var expected = ContextScope(context);
        // Apply never sets the scope itself; without a matching Reauthorize every delivery throws.
        if (_scope is null || _scope != expected)
        {
            Purge();
            throw new SessionGateException("Semantic push requires fresh authorization for the current cache generation.");
        }

        if (delivery.OrganizationId != context.OrganizationId || delivery.AuthorizationRevision != context.AuthorizationRevision)
        {
            Purge();
            throw new SessionGateException("Semantic push authorization no longer matches the current Organization.");
        }
        SemanticPushContract.RequireWindows(delivery, context.Session.ClientDeviceId);
        // A timestamp without an offset is taken as UTC; it is parsed for every event, so a
        // malformed ExpiresAt throws even for withdrawals.
        var expires = DateTimeOffset.Parse(delivery.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
        // Only availability notices expire; a withdrawal is still applied after ExpiresAt.
        if (delivery.Event == "notification.available" && expires <= now)
        {
            // Expired deliveries are not recorded, so a later one for the same notification is
            // still judged against the older position.
            return new SemanticPushAction(SemanticPushActionKind.Ignore, delivery.NotificationId, delivery.CollapseKey, delivery.PresentationKey, delivery.Channel);
        }
        var position = new Position(delivery.NotificationRevision, delivery.Journal.ChangeSequence);
        // Order is by revision, then by change sequence. With (3,10) stored, (3,10) and (2,99) are
        // ignored, while (3,11) and (4,1) are accepted.
        if (_positions.TryGetValue(delivery.NotificationId, out var previous) &&
            (position.NotificationRevision < previous.NotificationRevision ||
             (position.NotificationRevision == previous.NotificationRevision && position.ChangeSequence <= previous.ChangeSequence)))
        {
            return new SemanticPushAction(SemanticPushActionKind.Ignore, delivery.NotificationId, delivery.CollapseKey, delivery.PresentationKey, delivery.Channel);
        }
        _positions[delivery.NotificationId] = position;
        // Every event other than "notification.withdrawn" maps to Refresh.
        return new SemanticPushAction(
            delivery.Event == "notification.withdrawn" ? SemanticPushActionKind.Withdraw : SemanticPushActionKind.Refresh,
            delivery.NotificationId,
            delivery.CollapseKey,
            delivery.PresentationKey,
            delivery.Channel);
    }

    public void Purge()
    {
        _scope = null;
        _positions.Clear();
    }

    private static Scope ContextScope(AuthorizedOrganizationContext context) =>
        new(context.OrganizationId, context.AuthorizationRevision, context.CacheGeneration, context.Session.ClientDeviceId);

    private static void RequireAuthority(AuthorizedOrganizationContext context)
    {
        // The context must agree with its session and carry every listed capability, feature and
        // permission; unlike RequireEnabled, a failure here purges nothing.
        if (context.OrganizationId != context.Session.OrganizationId ||
            context.AuthorizationRevision != context.Session.AuthorizationRevision ||
            context.CacheGeneration != context.Session.CacheGeneration ||
            context.AuthorizationRevision < 1 ||
            string.IsNullOrWhiteSpace(context.CacheGeneration) ||
            string.IsNullOrWhiteSpace(context.Session.ClientDeviceId) ||
            !context.Session.Capabilities.Contains("semantic-push.v1") ||
            !context.Session.Capabilities.Contains("notifications.v1") ||
            !context.Session.FeatureSet.Contains("omnichannelNotifications") ||
            !context.Session.PermissionSet.Contains("notification:read"))
        {
            throw new SessionGateException("Semantic push authority is unavailable.");
        }
    }

    private void RequireEnabled(WindowsSemanticPushFeaturePolicy featurePolicy)
    {
        if (featurePolicy.Enabled) return;
        // Purges before throwing, so enabling the policy again starts from an empty state that
        // needs a new Reauthorize.
        Purge();
        throw new SessionGateException("Windows semantic push is disabled locally.");
    }

    private sealed record Scope(
        string OrganizationId,
        long AuthorizationRevision,
        string CacheGeneration,
        string ClientDeviceId);
    private sealed record Position(long NotificationRevision, long ChangeSequence);
}

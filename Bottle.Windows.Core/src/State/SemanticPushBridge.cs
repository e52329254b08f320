/*
 * Declares the fields of a semantic push action, plus a feature policy whose default leaves the
 * feature disabled.
 */
namespace Bottle.Windows.Core.State;

public sealed record SemanticPushAction(
    SemanticPushActionKind Kind,
    string NotificationId,
    string CollapseKey,
    string? PresentationKey,
    string Channel);

public sealed record WindowsSemanticPushFeaturePolicy(bool Enabled = false)
{
    public static WindowsSemanticPushFeaturePolicy Default { get; } = new();
}

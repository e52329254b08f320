/*
 * Holds notification preferences for editing together with the revision, ETag and update time they
 * were read with. From flattens the revisioned server value, and ToReplacement turns the toggles
 * back into a request body.
 */
using Bottle.Windows.Core.Api;

namespace Bottle.Windows.App.ViewModels;

public sealed record LockedNotificationSettingsViewData(
    string Revision,
    string ETag,
    DateTimeOffset UpdatedAt,
    bool Assignments,
    bool DeliveryFailures,
    bool InternalChat,
    bool Mentions,
    bool NewCommunications)
{
    public static LockedNotificationSettingsViewData From(
        LockedRevisioned<LockedNotificationPreferences> source) => new(
        source.Value.Revision,
        source.ETag,
        source.Value.UpdatedAt,
        source.Value.Assignments,
        source.Value.DeliveryFailures,
        source.Value.InternalChat,
        source.Value.Mentions,
        source.Value.NewCommunications);

    /// <summary>
    /// Only the five toggles go into the replacement; Revision, ETag and UpdatedAt stay on this
    /// record.
    /// </summary>
    public LockedNotificationPreferenceReplacement ToReplacement() => new(
        Assignments,
        DeliveryFailures,
        InternalChat,
        Mentions,
        NewCommunications);
}

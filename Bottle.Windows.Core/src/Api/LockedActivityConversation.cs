namespace Bottle.Windows.Core.Api;

/// <summary>Native no-dedupe conversation to this private contact, company, pinned-only, or open-triage collection.</summary>
public sealed record LockedActivityConversation(
    string ActivityConversationProjectionId,
    string ContactConversationId,
    string Revision,
    string Disposition,
    DateTimeOffset UpdatedAt,
    int UnreadThreadCount,
    string UnreadIndicator,
    int NeedsReplyThreadCount,
    string DisplayName,
    LockedActivityItem LatestActivity,
    string? ContactId = null,
    LockedContactCompany? Company = null,
    string? ScopeAccountId = null,
    int PinnedThreadCount = 0,
    IReadOnlyList<LockedConversationContactChoice>? EditableParties = null,
    bool IsUnresolvedParty = false) {
  /// <summary>
  /// Company takes precedence over ContactId; with neither set the label is empty, and with no
  /// pinned threads the pin prefix is dropped. Example: PinnedThreadCount 2, Company null,
  /// ContactId set gives "📌 Pinned · Contact".
  /// </summary>
  public string PartyLabel =>
      $"{(PinnedThreadCount > 0 ? "📌 Pinned · " : "")}{(Company is null ? ContactId is null ? "" : "Contact" : "Company")}";

  /// <summary>The full name of the party the conversation is with, as shown in its row.</summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public string MemberFullName => DisplayName;

  /// <summary>The hash of the topic action the row offers, or null when it offers none.</summary>
  public string? TopicActionHash { get; init; }

  /// <summary>When the latest activity happened, in Unix milliseconds; the catalog orders rows by it.</summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public long LastActivityAtUnixMs => LatestActivity.OccurredAt.ToUnixTimeMilliseconds();

  /// <summary>The activities the row carries: its latest activity.</summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public IReadOnlyList<LockedActivityItem> Activities => [LatestActivity];
}

namespace Bottle.Windows.Core.Contracts;

/// <summary>
/// What an accepted outbound send left behind: the communication and thread it created, its
/// delivery state through the gateway, and the provider or recovery step still open, if any.
/// </summary>
public sealed record OutboundActionReceipt(
    string CommunicationId,
    string ThreadId,
    string State,
    string Gateway,
    DateTimeOffset UpdatedAt,
    string? ProviderAction,
    string? RecoveryAction);

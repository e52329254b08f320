namespace Bottle.Windows.Core.Api;

/// <summary>
/// Unobserved is the zero value, so a stage that is never reported reads as Unobserved.
/// </summary>
public enum NotificationProgressOutcome { Unobserved, Started, Completed, Failed, Unsupported }

public enum NotificationWorkerStage { Exchange, Badge, Changes, LocalApply, Acknowledge }

namespace Bottle.Windows.Core.Api;

/// <summary>
/// Unobserved is the zero value, so a stage that is never reported reads as Unobserved.
/// Succeeded names the same outcome as Completed; Unavailable marks a stage that cannot run on
/// this installation yet.
/// </summary>
public enum NotificationProgressOutcome { Unobserved, Started, Completed, Failed, Unsupported, Unavailable, Succeeded = Completed }

public enum NotificationWorkerStage { Exchange, Badge, Changes, LocalApply, Acknowledge }

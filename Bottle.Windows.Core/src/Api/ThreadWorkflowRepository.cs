/*
 * Enumerations for thread workflow state, read state and the email queue filter.
 */
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

public enum LockedThreadWorkflowState { Open, NeedsReply, Complete }
public enum LockedThreadReadState { Read, Unread }
public enum EmailThreadQueueFilter { All, Unread, NeedsReply }

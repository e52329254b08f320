/*
 * Lists the channel choices that narrow the activity timeline.
 */
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

public enum ActivityTimelineFilter { All, Email, Text, InternalChat, CallHistory, EmailAndText }

/*
 * Background receiver lifecycle states; Disabled is the zero and default value.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Security.Cryptography;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.State;

public enum BackgroundReceiverState
{
    Disabled, Enrolling, Active, Refreshing, Revoking, Revoked,
}

/*
 * Pairs a read-only list of communication accounts with a LockedPage value in one immutable
 * record.
 */
#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed record LockedCommunicationAccountPage(
    IReadOnlyList<LockedCommunicationAccount> Accounts,
    LockedPage Page);

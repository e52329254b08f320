/*
 * Groups resolved shared-sync values and resolved withdrawals into one record, so both lists
 * travel together.
 */
using System.Net.Http;
using System.Threading.Channels;
using Bottle.Windows.Core.State;
using Bottle.Windows.Core.Contracts;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.Api;

public sealed record SharedSyncResolveBatch(
    IReadOnlyList<SharedSyncResolvedValue> Values,
    IReadOnlyList<SharedSyncResolvedWithdrawal> Withdrawals);

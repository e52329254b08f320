/*
 * Declares the native sign-in and session calls: create a transaction, complete it by id to get a
 * grant, refresh a session into a new grant, and log a session out.
 */
using System.Net.Http;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Core.Api;

public interface INativeSessionApi
{
    Task<NativeTransaction> CreateAsync(
        NativeTransactionRequest request, CancellationToken cancellationToken);

    Task<NativeSessionGrant> CompleteAsync(
        string transactionId, NativeTransactionCompletionRequest request,
        CancellationToken cancellationToken);

    Task<NativeSessionGrant> RefreshAsync(
        ProductSession session, CancellationToken cancellationToken);

    Task LogoutAsync(ProductSession session, CancellationToken cancellationToken);
}

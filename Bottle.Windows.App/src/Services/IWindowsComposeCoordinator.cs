/*
 * Declares the cancellable async draft operations of the compose flow: create, update, send and
 * discard. Update and discard take an etag string along with the draft id, but create and send do
 * not.
 */
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.App.Services;

public interface IWindowsComposeCoordinator
{
    Task<DraftMutationResult> CreateAsync(CreateDraftRequest request, CancellationToken cancellationToken);
    Task<DraftMutationResult> UpdateAsync(string draftId, UpdateDraftRequest request, string etag, CancellationToken cancellationToken);
    Task<SendOperation> SendAsync(string draftId, SendDraftRequest request, CancellationToken cancellationToken);
    Task<DiscardedDraft> DiscardAsync(string draftId, DiscardDraftRequest request, string etag, CancellationToken cancellationToken);
}

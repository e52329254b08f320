/*
 * Asynchronously loads activity conversations, then a chosen conversation's customer activity or
 * email thread; every call takes a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.App.ViewModels;

public interface IShellConversationDataSource
{
    Task<IReadOnlyList<ActivityConversation>> LoadAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<ActivityConversation>> LoadCurrentAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<CustomerActivity>> LoadActivityAsync(ActivityConversation conversation, CancellationToken cancellationToken);
    /// <summary>
    /// The nullable result type allows an implementation to complete with null instead of a row.
    /// </summary>
    Task<EmailThreadRow?> LoadEmailThreadAsync(ActivityConversation conversation, CancellationToken cancellationToken);
}

/*
 * Searches contacts through the restricted contact adapter for one organization and maps each
 * result to the shell contact model. Each contact's primary phone and email become its endpoint
 * list.
 */
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.Contracts;
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.App.ViewModels;

public sealed class LockedContactShellSource
{
    private readonly LockedContactAdapter _adapter;
    private readonly AuthorizedOrganizationContext _context;

    public LockedContactShellSource(LockedContactAdapter adapter, AuthorizedOrganizationContext context)
    {
        _adapter = adapter;
        _context = context;
    }

    public async Task<IReadOnlyList<NativeContact>> ListAsync(string query, CancellationToken cancellationToken)
    {
        // One adapter call is made, so the result is whatever that single page holds.
        var page = await _adapter.ListAsync(_context, query, null, null, 50, cancellationToken);
        return page.Contacts.Select(value => new NativeContact(
            value.ContactId,
            _context.OrganizationId,
            value.DisplayName,
            null,
            null,
            Endpoints(value),
            new NativeContactStates(value.Archived, false, false),
            value.UpdatedAt)).ToArray();
    }

    private static IReadOnlyList<NativeContactEndpoint> Endpoints(LockedContactSummary value)
    {
        // This yields at most two endpoints, phone before email, and drops missing ones. A contact
        // with neither gets an empty list, and every endpoint is marked "active" and "asserted".
        return new[] { value.PrimaryPhoneEndpoint, value.PrimaryEmailEndpoint }.Where(endpoint => endpoint is not null).Select(endpoint => new NativeContactEndpoint(endpoint!.ContactEndpointId, endpoint.Kind, endpoint.Value, "active", "asserted")).ToArray();
    }
}

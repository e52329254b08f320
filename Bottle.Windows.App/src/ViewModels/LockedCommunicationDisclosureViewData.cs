/*
 * Copies a server disclosure into view data. Clone detaches the JSON representation from its
 * source document, so it stays usable after that document is disposed.
 */
using System.Text.Json;
using Bottle.Windows.Core.Api;

namespace Bottle.Windows.App.ViewModels;

public sealed record LockedCommunicationDisclosureViewData(
    LockedDisclosureKind Kind,
    string CommunicationId,
    string ContractSchema,
    JsonElement ServerRepresentation)
{
    public static LockedCommunicationDisclosureViewData From(
        LockedCommunicationDisclosure source) => new(
        source.Kind,
        source.CommunicationId,
        source.Schema,
        source.Representation.Clone());
}

/*
 * Gives each owner identity a persistent installation client id, stored in the cache_installations
 * table. OpenCacheInstallationAsync creates the table on first use and rejects a differing
 * definition. It then returns the stored client id and registered flag, or inserts a new id with
 * registered=0. MarkCacheInstallationRegisteredAsync later sets the flag for that id.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache
{
    public Task<(string Client, bool Registered)> OpenCacheInstallationAsync(
        ConversationCacheLease lease, CancellationToken ct) => Run(() =>
    {
        Require(lease);
        RequireCurrentLease(lease);
        var table = Rows("SELECT sql FROM sqlite_master WHERE type='table' AND " +
            "name='cache_installations'", null);
        // The table is created in its own committed transaction before the lookup, so it stays in
        // place even if the insert below fails.
        if (table.Count == 0)
        {
            Admit(65536);
            using var create = _db!.BeginTransaction();
            Execute(InstallationDdl, create);
            Require(lease);
            create.Commit();
        }
        else if (table.Count != 1 || ((string)table[0][0]).Trim() != InstallationDdl.Trim())
            throw new InvalidDataException("Installation schema is incompatible.");

        var owner = InstallationOwner(lease);
        var existing = Rows("SELECT client_id,registered FROM cache_installations " +
            "WHERE owner_key=$0", null, owner).SingleOrDefault();
        // An existing installation is returned as it stands, so repeated calls for the same owner
        // yield the same client id.
        if (existing is not null)
            return Task.FromResult(((string)existing[0],
                Convert.ToInt64(existing[1], CultureInfo.InvariantCulture) != 0));
        Admit(4096);
        var client = "windows_installation_" + Guid.NewGuid().ToString("N");
        using var insert = _db!.BeginTransaction();
        Execute("INSERT INTO cache_installations(owner_key,client_id,registered) VALUES" +
            "($0,$1,0)", insert, owner, client);
        Require(lease);
        ct.ThrowIfCancellationRequested();
        insert.Commit();
        return Task.FromResult((client, false));
    }, ct);

    /// <summary>
    /// The owner key is the lowercase hex SHA-256 of the JSON of origin, user id, organization id
    /// and the fixed platform "windows". So the same user in two organizations gets separate
    /// installations.
    /// </summary>
    static string InstallationOwner(ConversationCacheLease lease) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                lease.Owner.Origin,
                lease.Owner.UserId,
                lease.Owner.OrganizationId,
                Platform = "windows"
            })))
            .ToLowerInvariant();

    public Task MarkCacheInstallationRegisteredAsync(ConversationCacheLease lease, string client,
        CancellationToken ct) => Run(() =>
    {
        Require(lease);
        RequireCurrentLease(lease);
        using var tx = _db!.BeginTransaction();
        var row = Rows("SELECT client_id FROM cache_installations WHERE owner_key=$0", tx,
            InstallationOwner(lease)).Single();
        // A client id that differs from the one stored for this owner is rejected. Single throws
        // when the owner has no installation row.
        if ((string)row[0] != client) throw new ConversationCacheScopeException();
        Execute("UPDATE cache_installations SET registered=1 WHERE owner_key=$0 AND client_id=$1",
            tx, InstallationOwner(lease), client);
        Require(lease);
        ct.ThrowIfCancellationRequested();
        tx.Commit();
        return Task.FromResult(true);
    }, ct);
}

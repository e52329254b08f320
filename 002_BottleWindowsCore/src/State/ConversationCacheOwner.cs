namespace Bottle.Windows.Core.State;
/// <summary>
/// Namespace hashes all four fields together, so a change of origin, user, organization or
/// authorization revision gives a separate cache.
/// </summary>
public sealed record ConversationCacheOwner(string Origin,string UserId,string OrganizationId,string AuthorizationRevision){public string Namespace=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new[]{Origin,UserId,OrganizationId,AuthorizationRevision}))).ToLowerInvariant();}

namespace Bottle.Windows.Core.State;
/// <summary>
/// Namespace hashes all four fields together, so a change of origin, user, organization or
/// authorization revision gives a separate cache.
/// </summary>
public sealed record ConversationCacheOwner(string Origin,string UserId,string OrganizationId,string AuthorizationRevision){public string Namespace=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new[]{Origin,UserId,OrganizationId,AuthorizationRevision}))).ToLowerInvariant();
/// <summary>
/// The owner's generation is its authorization revision as a number; each revision gives a new
/// cache owner, and a publication for the next one carries Generation + 1.
/// </summary>
public long Generation=>long.Parse(AuthorizationRevision,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture);}

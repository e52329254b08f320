/*
 * Defines the JSON shapes for SMS originating numbers and contacts. It validates pages and
 * conversations used to start an SMS conversation, checking that each item stays within the
 * organization, number or contact it was requested for. Conversation validation reuses the two
 * page validators by wrapping its embedded number and contact in single-item pages. Every
 * violation throws ContractViolationException.
 */
namespace Bottle.Windows.Core.Contracts;

using Bottle.Windows.Core.Session;
using System.Text;
using System.Text.Json.Serialization;

public sealed record NativeSmsNumber([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("phoneNumber")] string PhoneNumber, [property: JsonPropertyName("organizationId")] string OrganizationId, [property: JsonPropertyName("silenced")] bool Silenced);
public sealed record NativeSmsContact([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("numberId")] string NumberId, [property: JsonPropertyName("name")] string? Name, [property: JsonPropertyName("firstName")] string? FirstName, [property: JsonPropertyName("lastName")] string? LastName, [property: JsonPropertyName("phoneNumber")] string PhoneNumber, [property: JsonPropertyName("business")] string? Business, [property: JsonPropertyName("archived")] bool Archived, [property: JsonPropertyName("spam")] bool Spam, [property: JsonPropertyName("unsubscribed")] bool Unsubscribed);

public static class NativeSmsInitiationContract
{
  public const string Version="native-conversation-initiation.v1";
  /// <summary>
  /// The page envelope is checked first, so an empty Data list passes on its envelope alone. Each
  /// number must match the authorized organization, use E.164, and have a non-blank name of at most
  /// 200 UTF-8 bytes.
  /// </summary>
  public static void Validate(NativeSmsPage<NativeSmsNumber> value,AuthorizedOrganizationContext context){ValidatePage(value.Success,value.Pagination);foreach(var item in value.Data){RequireId(item.Id);if(item.OrganizationId!=context.OrganizationId||!E164(item.PhoneNumber)||!Bounded(item.Name,200))throw new ContractViolationException("Originating number crossed its authorization scope.");}}
  /// <summary>
  /// The name is nullable in the record but still required here. The other name parts may be null,
  /// with a 200-byte limit, and Business allows 320 bytes.
  /// </summary>
  public static void Validate(NativeSmsPage<NativeSmsContact> value,string numberId){ValidatePage(value.Success,value.Pagination);foreach(var item in value.Data){RequireId(item.Id);if(item.NumberId!=numberId||!E164(item.PhoneNumber)||!Bounded(item.Name,200)||!Optional(item.FirstName,200)||!Optional(item.LastName,200)||!Optional(item.Business,320))throw new ContractViolationException("SMS contact crossed its originating number scope.");}}
  /// <summary>
  /// A null contactId accepts any contact under the number. A suppressed contact (archived, spam,
  /// unsubscribed) or an archived or spam conversation is rejected. The closing re-validation
  /// depends on NativeSmsPagination.One passing ValidatePage.
  /// </summary>
  public static void Validate(NativeSmsConversation value,AuthorizedOrganizationContext context,string numberId,string? contactId)
  {RequireId(value.Id);RequireId(value.ContactId);if(value.NumberId!=numberId||value.Number.Id!=numberId||value.Number.OrganizationId!=context.OrganizationId||value.Contact.Id!=value.ContactId||value.Contact.NumberId!=numberId||contactId is not null&&value.ContactId!=contactId||value.UnreadCount<0||value.Contact.Archived||value.Contact.Spam||value.Contact.Unsubscribed||value.Archived||value.Spam||value.UpdatedAt<value.CreatedAt)throw new ContractViolationException("SMS conversation response changed target or suppression state.");Validate(new(true,[value.Number],NativeSmsPagination.One),context);Validate(new(true,[value.Contact],NativeSmsPagination.One),numberId);}
  public static void RequirePage(int page,int perPage){if(page is<1 or>1000000 || perPage is<1 or>100)throw new ContractViolationException("SMS initiation pagination is invalid.");}
  /// <summary>
  /// The limit counts UTF-8 bytes, not characters: 100 two-byte characters reach exactly 200 and
  /// pass.
  /// </summary>
  public static void RequireSearch(string value){if(Encoding.UTF8.GetByteCount(value)>200 || value.Any(char.IsControl))throw new ContractViolationException("SMS contact search is invalid.");}
  public static void RequireId(string value)=>ClientDeviceContract.RequireIdentifier(value,"SMS initiation resource");
  public static void RequireIdempotencyKey(string value)=>MailProductContract.RequireIdempotencyKey(value);
  public static void RequireManualContact(NativeSmsManualContact value){if(!E164(value.PhoneNumber)||!Optional(value.Name,200))throw new ContractViolationException("Manual SMS contact must use international E.164.");}
  /// <summary>
  /// HasNextPage must equal Page &lt; TotalPages. Page 2 of 3 requires true, while page 3 of 3, or
  /// any page past TotalPages, requires false.
  /// </summary>
  private static void ValidatePage(bool success,NativeSmsPagination value){RequirePage(value.Page,value.PerPage);if(!success||value.TotalItems<0||value.TotalPages<0||value.HasNextPage!=value.Page<value.TotalPages)throw new ContractViolationException("SMS initiation page is invalid.");}
  /// <summary>
  /// The Length check runs first, so indexing never overruns. Lengths 8 to 16 include the '+',
  /// which allows 7 to 15 digits with a nonzero first digit. For example, "+12345678" passes and
  /// "+02345678" fails.
  /// </summary>
  private static bool E164(string value)=>value.Length is>=8 and<=16&&value[0]=='+'&&value[1] is>='1'and<='9'&&value[2..].All(char.IsAsciiDigit);
  /// <summary>
  /// Null, empty and whitespace-only values fail here, unlike Optional.
  /// </summary>
  private static bool Bounded(string? value,int maximum)=>!string.IsNullOrWhiteSpace(value)&&Encoding.UTF8.GetByteCount(value)<=maximum;
  /// <summary>
  /// Only null is exempt. Empty or whitespace text passes if it is within the byte limit.
  /// </summary>
  private static bool Optional(string? value,int maximum)=>value is null||Encoding.UTF8.GetByteCount(value)<=maximum;
}

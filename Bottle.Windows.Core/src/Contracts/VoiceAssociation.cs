/*
 * Holds a voice call's linked contact id, which may be absent, and its revision.
 */
namespace Bottle.Windows.Core.Contracts;
using System.Text.Json.Serialization;
public sealed record VoiceAssociation(
	[property:JsonPropertyName("contactId")]string? ContactId,
	[property:JsonPropertyName("revision")]long Revision);

/*
 * Signals that inbound attachment content cannot be supplied, carrying the reported availability;
 * it is never retryable.
 */
namespace Bottle.Windows.Core.Api;

public sealed class InboundAttachmentUnavailableException : Exception
{
	public InboundAttachmentUnavailableException(string availability) : base("Inbound attachment content is not available.") { Availability = availability; }
	public string Availability { get; }
	public bool Retryable => false;
}

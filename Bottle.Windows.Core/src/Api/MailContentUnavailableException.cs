/*
 * Reports mail content as unavailable, keeping the given availability value and never retryable.
 */
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.Api;

public sealed class MailContentUnavailableException(string availability) : Exception("Mail content is not available.")
{ public string Availability { get; } = availability; public bool Retryable => false; }

/*
 * Pairs an email draft with its ETag value.
 */
namespace Bottle.Windows.Core.Api;

using Bottle.Windows.Core.Contracts;

public sealed record LockedDraftDocument(EmailDraft Draft, string ETag);

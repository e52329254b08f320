/*
 * Flattens template and signature objects from the core API into immutable view records, with one
 * catalog-row shape and one detail shape per asset kind. Each record's static From copies fields
 * by position. Detail records read the wrapped value's nested Summary and Body members plus the
 * wrapper's own ETag.
 */
using System;
using Bottle.Windows.Core.Api;

namespace Bottle.Windows.App.ViewModels;

public sealed record LockedTemplateCatalogItemViewData(
    string Id,
    string Name,
    string Channel,
    string Revision,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Maps TemplateId onto the shared Id property; a null source throws NullReferenceException,
    /// since no check is made.
    /// </summary>
    public static LockedTemplateCatalogItemViewData From(LockedTemplateSummary source) =>
        new(
            source.TemplateId,
            source.Name,
            source.Channel,
            source.Revision,
            source.UpdatedAt);
}

public sealed record LockedSignatureCatalogItemViewData(
    string Id,
    string Name,
    string Revision,
    DateTimeOffset UpdatedAt)
{
    public static LockedSignatureCatalogItemViewData From(LockedSignatureSummary source) =>
        new(
            source.SignatureId,
            source.Name,
            source.Revision,
            source.UpdatedAt);
}

public sealed record LockedTemplateDetailViewData(
    string Id,
    string Name,
    string Channel,
    string Revision,
    string Subject,
    string PlainText,
    string Html,
    string ETag)
{
    /// <summary>
    /// The ETag comes from the LockedRevisioned wrapper, not the template. Every other field is
    /// read through Value, so Value, Summary and Body must all be non-null.
    /// </summary>
    public static LockedTemplateDetailViewData From(LockedRevisioned<LockedTemplate> source) =>
        new(
            source.Value.Summary.TemplateId,
            source.Value.Summary.Name,
            source.Value.Summary.Channel,
            source.Value.Summary.Revision,
            source.Value.Subject,
            source.Value.Body.PlainText,
            source.Value.Body.Html,
            source.ETag);
}

/// <summary>
/// Html comes before PlainText here, the reverse of the template detail record. Both are strings
/// matched by position, so swapping the two arguments in From would still compile.
/// </summary>
public sealed record LockedSignatureDetailViewData(
    string Id,
    string Name,
    string Revision,
    string Html,
    string PlainText,
    string ETag)
{
    public static LockedSignatureDetailViewData From(LockedRevisioned<LockedSignature> source) =>
        new(
            source.Value.Summary.SignatureId,
            source.Value.Summary.Name,
            source.Value.Summary.Revision,
            source.Value.Body.Html,
            source.Value.Body.PlainText,
            source.ETag);
}

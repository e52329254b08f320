/*
 * Immutable records carry email templates and signatures as a summary paired with a body. A
 * template adds a subject line, and its body holds plain text with optional HTML. A signature's
 * summary holds an identifier, name, owning user, revision and creation and update times, and its
 * body holds a format string alongside HTML and plain-text forms. Each record assigns its
 * constructor arguments to init-only properties and has a matching Deconstruct, so values can be
 * built positionally, unpacked into tuples and copied with `with` expressions.
 */
namespace Bottle.Windows.Core.Api
{
    public sealed record LockedTemplateBody
    {
        public string PlainText { get; init; }
        public string Html { get; init; }
        /// <summary>
        /// Html defaults to null, so a caller can supply plain text alone; the arguments are stored
        /// as given, without checks.
        /// </summary>
        public LockedTemplateBody(string PlainText, string Html = null)
        {
            this.PlainText=PlainText;
this.Html=Html;
        }
        /// <summary>
        /// The out parameters follow the constructor's order, so `var (text, html) = body;` yields
        /// the plain text first.
        /// </summary>
        public void Deconstruct(out string PlainText, out string Html)
        {
            PlainText=this.PlainText;
Html=this.Html;
        }
    }
    public sealed record LockedTemplate
    {
        public LockedTemplateSummary Summary { get; init; }
        public string Subject { get; init; }
        public LockedTemplateBody Body { get; init; }
        public LockedTemplate(LockedTemplateSummary Summary, string Subject, LockedTemplateBody Body)
        {
            this.Summary=Summary;
this.Subject=Subject;
this.Body=Body;
        }
        /// <summary>
        /// Deconstruction returns the nested Summary and Body objects themselves rather than their
        /// fields.
        /// </summary>
        public void Deconstruct(out LockedTemplateSummary Summary, out string Subject, out LockedTemplateBody Body)
        {
            Summary=this.Summary;
Subject=this.Subject;
Body=this.Body;
        }
    }
    public sealed record LockedSignatureSummary
    {
        public string SignatureId { get; init; }
        public string Name { get; init; }
        public string OwnerUserId { get; init; }
        public string Revision { get; init; }
        /// <summary>
        /// Both timestamps are DateTimeOffset, so each keeps the offset it was created with.
        /// </summary>
        public System.DateTimeOffset CreatedAt { get; init; }
        public System.DateTimeOffset UpdatedAt { get; init; }
        public LockedSignatureSummary(string SignatureId, string Name, string OwnerUserId, string Revision, System.DateTimeOffset CreatedAt, System.DateTimeOffset UpdatedAt)
        {
            this.SignatureId=SignatureId;
this.Name=Name;
this.OwnerUserId=OwnerUserId;
this.Revision=Revision;
this.CreatedAt=CreatedAt;
this.UpdatedAt=UpdatedAt;
        }
        public void Deconstruct(out string SignatureId, out string Name, out string OwnerUserId, out string Revision, out System.DateTimeOffset CreatedAt, out System.DateTimeOffset UpdatedAt)
        {
            SignatureId=this.SignatureId;
Name=this.Name;
OwnerUserId=this.OwnerUserId;
Revision=this.Revision;
CreatedAt=this.CreatedAt;
UpdatedAt=this.UpdatedAt;
        }
    }
    public sealed record LockedSignatureBody
    {
        public string Format { get; init; }
        public string Html { get; init; }
        public string PlainText { get; init; }
        /// <summary>
        /// Unlike a template body, every argument here is required positionally, including Html.
        /// </summary>
        public LockedSignatureBody(string Format, string Html, string PlainText)
        {
            this.Format=Format;
this.Html=Html;
this.PlainText=PlainText;
        }
        public void Deconstruct(out string Format, out string Html, out string PlainText)
        {
            Format=this.Format;
Html=this.Html;
PlainText=this.PlainText;
        }
    }
    public sealed record LockedSignature
    {
        public LockedSignatureSummary Summary { get; init; }
        public LockedSignatureBody Body { get; init; }
        /// <summary>
        /// Because Summary and Body are records, record equality on a signature compares their
        /// property values.
        /// </summary>
        public LockedSignature(LockedSignatureSummary Summary, LockedSignatureBody Body)
        {
            this.Summary=Summary;
this.Body=Body;
        }
        public void Deconstruct(out LockedSignatureSummary Summary, out LockedSignatureBody Body)
        {
            Summary=this.Summary;
Body=this.Body;
        }
    }
}

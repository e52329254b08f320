// Stand-in: the composer's catalog: the organization's message templates (email and SMS) and the
// user's email signatures, as created through the catalog operations.
using System.Text.Json;

namespace BottleServer;

internal sealed class StoredTemplate
{
    public required string TemplateId { get; init; }
    public required string OrganizationId { get; init; }
    public required string Channel { get; init; }
    public required string Name { get; init; }
    public string? Subject { get; init; }
    public string PlainText { get; init; } = "";
    public string? Html { get; init; }
    public required string CreatedByUserId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public ulong Revision { get; } = 1;
}

internal sealed class StoredSignature
{
    public required string SignatureId { get; init; }
    public required string OrganizationId { get; init; }
    public required string OwnerUserId { get; init; }
    public required string Name { get; init; }
    public string Html { get; init; } = "";
    public string PlainText { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public ulong Revision { get; } = 1;
}

public sealed partial class StandInState
{
    internal Dictionary<string, StoredTemplate> Templates { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredSignature> Signatures { get; } = new(StringComparer.Ordinal);
}

internal static class Catalog
{
    public static void Register(Dictionary<string, LockedHandler> handlers)
    {
        handlers["template.create"] = CreateTemplate;
        handlers["template.list"] = ListTemplates;
        handlers["template.read"] = ReadTemplate;
        handlers["signature.create"] = CreateSignature;
        handlers["signature.list"] = ListSignatures;
        handlers["signature.read"] = ReadSignature;
    }

    private static string ETag(string id, ulong revision) => StandInState.Tag("cat", id, revision);

    private static Dictionary<string, object?> Template(StoredTemplate x, bool detail)
    {
        var value = new Dictionary<string, object?>
        {
            ["templateId"] = x.TemplateId, ["revision"] = Views.Text(x.Revision), ["channel"] = x.Channel, ["name"] = x.Name,
            ["createdByUserId"] = x.CreatedByUserId, ["updatedByUserId"] = x.CreatedByUserId, ["createdAt"] = x.CreatedAt, ["updatedAt"] = x.CreatedAt,
        };
        if (!detail) return value;
        if (x.Channel == "email")
        {
            value["subject"] = x.Subject;
            value["body"] = new { format = Compose.BodyFormat, html = x.Html ?? "", plainText = x.PlainText };
        }
        else value["body"] = x.PlainText;
        return value;
    }

    private static Dictionary<string, object?> Signature(StoredSignature x, bool detail)
    {
        var value = new Dictionary<string, object?>
        {
            ["signatureId"] = x.SignatureId, ["revision"] = Views.Text(x.Revision), ["ownerUserId"] = x.OwnerUserId, ["name"] = x.Name,
            ["createdAt"] = x.CreatedAt, ["updatedAt"] = x.CreatedAt,
        };
        if (detail) value["body"] = new { format = Compose.BodyFormat, html = x.Html, plainText = x.PlainText };
        return value;
    }

    private static void RequireSignatures(LockedCall call)
    {
        Views.RequirePermission(call, "communications_send_email");
        if (!call.RequireSession().Capabilities.Contains("mail_compose")) throw new LockedError(403, "capability_unavailable", "Mail compose is not available.");
    }

    private static string Name(JsonElement body)
    {
        var name = LockedCall.Text(body, "name");
        return name == name.Trim() && name.Length <= 160 ? name : throw new LockedError(422, "validation_failed", "The name is not valid.");
    }

    private static LockedReply CreateTemplate(LockedCall call)
    {
        Views.RequirePermission(call, "communications_manage_templates");
        var channel = call.Body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty("channel", out var c) ? c.GetString() : null;
        var body = channel switch
        {
            "email" => call.RequireBody("channel", "name", "subject", "body"),
            "sms" => call.RequireBody("channel", "name", "body"),
            _ => throw new LockedError(422, "validation_failed", "channel is email or sms."),
        };
        var session = call.RequireSession();
        StoredTemplate template;
        if (channel == "email")
        {
            var content = body.GetProperty("body");
            if (content.GetProperty("format").GetString() != Compose.BodyFormat) throw new LockedError(422, "validation_failed", "The body format is not known.");
            template = new StoredTemplate
            {
                TemplateId = StandInState.NewId("tpl_"), OrganizationId = session.ActiveOrganizationId!, Channel = "email", Name = Name(body),
                Subject = body.GetProperty("subject").GetString(), Html = content.GetProperty("html").GetString() ?? "",
                PlainText = content.GetProperty("plainText").GetString() ?? "", CreatedByUserId = session.User.UserId, CreatedAt = call.State.Now,
            };
        }
        else
            template = new StoredTemplate
            {
                TemplateId = StandInState.NewId("tpl_"), OrganizationId = session.ActiveOrganizationId!, Channel = "sms", Name = Name(body),
                PlainText = LockedCall.Text(body, "body"), CreatedByUserId = session.User.UserId, CreatedAt = call.State.Now,
            };
        call.State.Templates[template.TemplateId] = template;
        return new LockedReply(201, new { template = Template(template, true) }, session, ETag(template.TemplateId, template.Revision));
    }

    private static LockedReply ListTemplates(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        var channel = call.Query["channel"];
        if (channel is not ("email" or "sms")) throw new LockedError(400, "invalid_request", "channel is email or sms.");
        var all = call.State.Templates.Values.Where(x => x.OrganizationId == Views.Organization(call) && x.Channel == channel)
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.TemplateId, StringComparer.Ordinal).ToArray();
        var page = Pages.Cut(call, all, call.State.CommunicationsRevision);
        var items = page.Items;
        return new LockedReply(200, new { channel, templates = items.Select(x => Template(x, false)).ToArray() }, call.Session,
            Meta: Views.Lease(call, page.MetaBlock));
    }

    private static LockedReply ReadTemplate(LockedCall call)
    {
        Views.RequirePermission(call, "communications_read");
        var template = call.State.Templates.TryGetValue(call.Path["templateId"], out var found) && found.OrganizationId == Views.Organization(call)
            ? found : throw new LockedError(404, "resource_not_found", "No such template.");
        return new LockedReply(200, new { template = Template(template, true) }, call.Session, ETag(template.TemplateId, template.Revision));
    }

    private static LockedReply CreateSignature(LockedCall call)
    {
        RequireSignatures(call);
        var body = call.RequireBody("name", "body");
        var content = body.GetProperty("body");
        if (content.GetProperty("format").GetString() != Compose.BodyFormat) throw new LockedError(422, "validation_failed", "The body format is not known.");
        var session = call.RequireSession();
        var signature = new StoredSignature
        {
            SignatureId = StandInState.NewId("sig_"), OrganizationId = session.ActiveOrganizationId!, OwnerUserId = session.User.UserId, Name = Name(body),
            Html = content.GetProperty("html").GetString() ?? "", PlainText = content.GetProperty("plainText").GetString() ?? "", CreatedAt = call.State.Now,
        };
        call.State.Signatures[signature.SignatureId] = signature;
        return new LockedReply(201, new { signature = Signature(signature, true) }, session, ETag(signature.SignatureId, signature.Revision));
    }

    private static IEnumerable<StoredSignature> Own(LockedCall call) =>
        call.State.Signatures.Values.Where(x => x.OrganizationId == Views.Organization(call) && x.OwnerUserId == call.RequireSession().User.UserId);

    private static LockedReply ListSignatures(LockedCall call)
    {
        RequireSignatures(call);
        var all = Own(call).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.SignatureId, StringComparer.Ordinal).ToArray();
        var page = Pages.Cut(call, all, call.State.CommunicationsRevision);
        var items = page.Items;
        return new LockedReply(200, new { signatures = items.Select(x => Signature(x, false)).ToArray() }, call.Session,
            Meta: Views.Lease(call, page.MetaBlock));
    }

    private static LockedReply ReadSignature(LockedCall call)
    {
        RequireSignatures(call);
        var signature = Own(call).FirstOrDefault(x => x.SignatureId == call.Path["signatureId"])
            ?? throw new LockedError(404, "resource_not_found", "No such signature.");
        return new LockedReply(200, new { signature = Signature(signature, true) }, call.Session, ETag(signature.SignatureId, signature.Revision));
    }
}

using JobTracker.Shared.DTOs.Printing;
using JobTracker.Shared.Permissions;
using JobTracker.Shared.Printing;

namespace JobTracker.Server;

/// <summary>
/// Custom printed-document templates (job card, quote, invoice, receipt: get, download, upload, reset to the built-in
/// layout) and the document logo as the printing screens fetch it.
/// </summary>
public static class TemplateRoutes
{
    private static readonly (DocumentTemplateKind Kind, string Settings, string Print, string PrintKey, Func<byte[], string?> Validate, WorkspaceChangeKind Change)[] Kinds =
    [
        (DocumentTemplateKind.JobCard, "job-card-template", "api/jobs/template", JobPermissionKeys.Print, JobCardTemplateFormat.Validate, WorkspaceChangeKind.JobCardTemplate),
        (DocumentTemplateKind.Quote, "quote-template", "api/quotes/template", "quotes.print", QuoteTemplateFormat.Validate, WorkspaceChangeKind.QuoteTemplate),
        (DocumentTemplateKind.Invoice, "invoice-template", "api/invoices/template", InvoicePermissionKeys.Print, InvoiceTemplateFormat.Validate, WorkspaceChangeKind.InvoiceTemplate),
        (DocumentTemplateKind.Receipt, "receipt-template", "api/invoices/receipt-template", InvoicePermissionKeys.Print, ReceiptTemplateFormat.Validate, WorkspaceChangeKind.ReceiptTemplate)
    ];

    public static void MapHttp(WebApplication app)
    {
        foreach (var (kind, settings, print, printKey, validate, change) in Kinds)
        {
            var route = "/api/organizations/" + settings;
            app.MapGet(route, (HttpContext http, Guid organizationId) => RequestContext.RunHttp(http, ctx =>
                !ctx.IsMember(organizationId) ? Refused() : State(ctx.Store.Workspace(organizationId).Templates.GetValueOrDefault(kind))));
            app.MapGet(route + "/file", (HttpContext http, Guid organizationId, string? v) =>
                RequestContext.RunHttp(http, ctx => !ctx.IsMember(organizationId) ? Refused() : File(ctx, organizationId, kind, v)));
            app.MapGet("/" + print, (HttpContext http, Guid organizationId, string? v) => RequestContext.RunHttp(http, ctx =>
                ctx.Deny(organizationId, printKey, false) is { } denied ? Refused(denied.ErrorMessage) : File(ctx, organizationId, kind, v)));
            app.MapPost(route, async (HttpContext http, Guid organizationId, string? expectedVersion, string? fileName) =>
            {
                using var buffer = new MemoryStream();
                if (http.Request.ContentLength is not > SpreadsheetTemplateFormat.MaximumBytes) await http.Request.Body.CopyToAsync(buffer);
                var bytes = buffer.ToArray();
                var problem = bytes.Length == 0 || bytes.Length > SpreadsheetTemplateFormat.MaximumBytes ? "Choose a template smaller than 4 MB." : validate(bytes);
                return RequestContext.RunHttp(http, ctx => Write(ctx, organizationId, kind, change, expectedVersion, problem, bytes.Length == 0 ? null
                    : new TemplateFile(Guid.CreateVersion7().ToString("N"), Path.GetFileName(fileName?.Trim() ?? string.Empty) is { Length: > 0 and <= 200 } name ? name : "template.xlsx", bytes)));
            });
            app.MapDelete(route, (HttpContext http, Guid organizationId, string? expectedVersion) =>
                RequestContext.RunHttp(http, ctx => Write(ctx, organizationId, kind, change, expectedVersion, null, null)));
        }
        foreach (var (route, key) in new[] { ("/api/jobs/card-logo", JobPermissionKeys.Print), ("/api/quotes/logo", "quotes.print"), ("/api/invoices/logo", InvoicePermissionKeys.Print) })
            app.MapGet(route, (HttpContext http, Guid organizationId) => RequestContext.RunHttp(http, ctx =>
                ctx.Deny(organizationId, key, false) is { } denied ? Refused(denied.ErrorMessage) : ImageRoutes.Serve(ctx.Store.Organizations[organizationId].DocumentLogo)));
    }

    private static IResult Refused(string? message = null) => Results.Text(message ?? "You are not a member of this organization.", statusCode: 403);

    /// <summary>A null version and file name mean the built-in layout.</summary>
    private static IResult State(TemplateFile? file) => Results.Json(new DocumentTemplateDto { Version = file?.Version!, FileName = file?.FileName! });

    private static IResult File(RequestContext ctx, Guid organizationId, DocumentTemplateKind kind, string? version) =>
        ctx.Store.Workspace(organizationId).Templates.GetValueOrDefault(kind) is { } file && (string.IsNullOrEmpty(version) || version == file.Version)
            ? Results.File(file.Bytes, SpreadsheetTemplateFormat.MediaType, file.FileName)
            : Results.Text("That template version is no longer available. Reload the template settings.", statusCode: 404);

    /// <summary>Uploads (file set) or resets (file null) a template; expectedVersion must name the stored version ("" for the built-in one).</summary>
    private static IResult Write(RequestContext ctx, Guid organizationId, DocumentTemplateKind kind, WorkspaceChangeKind change, string? expected, string? problem, TemplateFile? file)
    {
        if (ctx.Deny(organizationId, OrganizationPermissionKeys.DetailsEdit) is { } denied) return Refused(denied.ErrorMessage);
        if (problem is not null) return Results.Text(problem, statusCode: 400);
        var templates = ctx.Store.Workspace(organizationId).Templates;
        var current = templates.GetValueOrDefault(kind);
        if ((expected ?? string.Empty) != (current?.Version ?? string.Empty))
            return Results.Text("The template changed elsewhere. Reload it before saving.", statusCode: 409);
        if (file is null) templates.Remove(kind);
        else templates[kind] = file;
        var name = kind == DocumentTemplateKind.JobCard ? "job card" : kind.ToString().ToLowerInvariant();
        ctx.Activity(organizationId, file is null ? $"Restored the built-in {name} template." : $"Uploaded a {name} template.", OrganizationPermissionKeys.DetailsEdit);
        ctx.WorkspaceChanged(organizationId, change);
        return State(file);
    }
}

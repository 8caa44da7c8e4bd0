/*
 * Invoice permission keys as string constants, each a dotted name under "invoices.", so callers
 * name a permission by its member instead of retyping its text.
 */
namespace JobTracker.Shared.Permissions;

public static class InvoicePermissionKeys
{
    public const string View = "invoices.view";
    public const string Create = "invoices.create";
    public const string Edit = "invoices.edit";
    public const string Issue = "invoices.issue";
    public const string Link = "invoices.link";
    public const string Print = "invoices.print";
    public const string Payments = "invoices.payments";
    public const string Correct = "invoices.correct";
    public const string Delete = "invoices.delete";
    public const string Void = "invoices.void";
}

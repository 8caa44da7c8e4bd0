/*
 * Sets the invoice list's default preferences by passing the shared base eight columns, from
 * invoice number to balance, and Updated as a separate second argument.
 */
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Preferences;

namespace JobTracker.Shared.DTOs.Invoices;
public sealed record InvoiceListPreferencesDto : DocumentListPreferences<InvoiceListColumn>
{
    public InvoiceListPreferencesDto() : base(
        [InvoiceListColumn.Invoice, InvoiceListColumn.Title, InvoiceListColumn.Customer, InvoiceListColumn.Status,
         InvoiceListColumn.Due, InvoiceListColumn.Currency, InvoiceListColumn.Total, InvoiceListColumn.Balance],
        InvoiceListColumn.Updated)
    { }
}

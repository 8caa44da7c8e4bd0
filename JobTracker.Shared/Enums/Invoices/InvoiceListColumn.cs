/*
 * Invoice list columns with explicit values 0 to 8, Invoice through Updated.
 */
namespace JobTracker.Shared.Enums.Invoices;

/// <summary>Appended only; never renumber.</summary>
public enum InvoiceListColumn
{
    Invoice = 0,
    Title = 1,
    Customer = 2,
    Status = 3,
    Due = 4,
    Currency = 5,
    Total = 6,
    Balance = 7,
    Updated = 8
}

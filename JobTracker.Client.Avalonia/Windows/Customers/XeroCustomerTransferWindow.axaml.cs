/*
 * Builds one dialog for two Xero customer flows, using factory methods that fill the shared
 * summary, explanation, review and button controls. ForImport shows counts, review lines and
 * unused columns, and offers an import button only before the import has run and when some
 * contacts are new. ForExport shows the customer count and, if some customers have extra people,
 * reveals a tick box whose changes rewrite the hint and explanation. The buttons close the dialog
 * with true for the action and false for cancel.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Shared.DTOs.Customers;

namespace JobTracker.Client.Avalonia.Windows.Customers;

public partial class XeroCustomerTransferWindow : Window
{
    public XeroCustomerTransferWindow() => InitializeComponent();

    /// <summary>
    /// Both an unchecked and a null check state read as false.
    /// </summary>
    public bool ExportPeople => IncludePeople.IsChecked == true;

    public static XeroCustomerTransferWindow ForImport(string fileName,
        XeroContactImportResultDto result, bool finished = false)
    {
        var window = new XeroCustomerTransferWindow
        {
            Title = finished ? "Customer import results" : "Import from Xero"
        };
        window.Summary.Text =
            $"{result.NewContacts:N0} {(finished ? "imported" : "new")}   ·   {result.ExistingContacts:N0} existing   ·   {result.Review.Count:N0} for review";
        window.Explanation.Text = fileName;

        // Copying into a new list lets the unused-columns line be appended without changing
        // result.Review.
        var lines = new List<string>(result.Review);
        if (result.IgnoredColumns.Count > 0)
            lines.Add("Unused columns: " + string.Join(", ", result.IgnoredColumns));
        window.ReviewRows.Text = string.Join(Environment.NewLine, lines);
        window.ReviewScroll.IsVisible = lines.Count > 0;

        // A finished import, or zero new contacts, shows only Close and hides Cancel; one new
        // contact gives "Import 1 new customer".
        var canImport = !finished && result.NewContacts > 0;
        window.CancelButton.IsVisible = canImport;
        window.ActionButton.Content = canImport
            ? $"Import {result.NewContacts:N0} new {(result.NewContacts == 1 ? "customer" : "customers")}"
            : "Close";
        return window;
    }

    public static XeroCustomerTransferWindow ForExport(XeroContactExportDto export)
    {
        var window = new XeroCustomerTransferWindow { Title = "Export for Xero" };
        window.Summary.Text = $"{export.CustomerCount:N0} active " +
                              $"{(export.CustomerCount == 1 ? "customer" : "customers")}";
        // More than one file means a ZIP, so the wording changes; one file keeps the single CSV
        // text.
        var explanation = export.Files.Count > 1
            ? $"Save {export.Files.Count:N0} CSV files in a ZIP. Extract them and import each file into Xero."
            : "Save your JobTracker customers as a CSV file you can import into Xero.";
        window.Explanation.Text = explanation;

        // The tick box and hint stay hidden unless at least one customer has extra people.
        if (export.CustomersWithAdditionalPeople > 0)
        {
            var extra = export.CustomersWithAdditionalPeople;
            window.IncludePeople.IsVisible = true;
            window.PeopleHint.IsVisible = true;
            window.PeopleHint.Text = extra == 1
                ? "One customer has extra people saved in JobTracker, such as a billing contact."
                : $"{extra:N0} customers have extra people saved in JobTracker, such as a billing contact.";
            var hint = window.PeopleHint.Text;
            // The handler closes over explanation and the first hint text so unticking the box
            // restores exactly what was shown before; both are computed once here.
            window.IncludePeople.IsCheckedChanged += delegate
            {
                window.PeopleHint.Text = window.ExportPeople
                    ? "Xero will replace the extra people on those customer records with the names and emails in this export."
                    : hint;
                // With 3 of 10 customers having extra people and the box ticked, the ZIP text
                // shows; with 10 of 10 the first explanation stays.
                window.Explanation.Text = extra < export.CustomerCount && window.ExportPeople
                    ? "Save a ZIP of CSV files to import into Xero. Customers with extra people get a separate file."
                    : explanation;
            };
        }

        window.ActionButton.Content = "Export";
        return window;
    }

    /// <summary>
    /// The value passed to Close becomes the dialog's result for whoever awaited it.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    private void OnConfirm(object? sender, RoutedEventArgs e) => Close(true);
}

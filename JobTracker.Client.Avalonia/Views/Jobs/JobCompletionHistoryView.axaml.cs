/*
 * Raises an invoice for one completion row of a saved job, in a window owned by this view's
 * window, and shows the returned text on the editor.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Windows.Invoices;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Jobs.Items;
using JobTracker.Shared.Enums.Invoices;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobCompletionHistoryView : UserControl
{
    public JobCompletionHistoryView()
    {
        InitializeComponent();
    }

    private async void OnInvoice(object? sender, RoutedEventArgs e)
    {
        // The clicked row supplies the completion record and the view supplies the editor; a
        // mismatch, a blocked invoice or a missing owner window ends the handler silently.
        if (sender is not Control { DataContext: JobCompletionRecordViewModel record }
            || DataContext is not JobEditorViewModel editor
            || !editor.CanInvoiceCompletion
            || editor.SavedJob is not { } job
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // A null result becomes an empty message, replacing any earlier error.
        editor.ErrorMessage = await InvoiceWindows.RaiseAsync(owner, new InvoiceSource(
            job.OrganizationId, InvoiceLinkKind.Job, job.JobId, job.Revision, CompletionId: record.CompletionId)) ?? string.Empty;
    }
}

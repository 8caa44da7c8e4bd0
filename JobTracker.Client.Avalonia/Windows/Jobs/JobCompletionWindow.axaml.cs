/*
 * Hosts a job completion draft in a dialog. The constructor wires the performer autocomplete, sets
 * starting focus, loads stock, and closes the window on save or when view access is lost.
 * ShowForAsync builds the draft from the editor and shows the dialog. It always closes the draft
 * afterwards, and when the draft reported a save it may raise an invoice. Performer suggestions
 * use two text fields: one forces the full unfiltered list after the drop-down button, Down or F4,
 * and one suppresses suggestions for text already accepted. Closing the window disposes it, which
 * cancels suggestion requests still in flight.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows.Invoices;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Invoices;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows.Jobs;

/// <summary>
/// Full page window for recording the work performed and everything that
/// was supplied for a job, with enough room for long job details and stock
/// tables.
/// </summary>
public partial class JobCompletionWindow : JobDocumentWindow, IDisposable
{
    /// <summary>
    /// When set, suggestions ignore the typed text and list every performer, but only while the box
    /// text still equals this value.
    /// </summary>
    private string? _showAllPerformersForText;

    /// <summary>
    /// Text of the last accepted performer; when the box text matches it, no suggestions are
    /// returned, so accepting does not reopen the list.
    /// </summary>
    private string? _acceptedPerformerText;

    private bool _disposed;
    /// <summary>
    /// Cancelled on dispose so any pending suggestion request linked to it stops.
    /// </summary>
    private readonly CancellationTokenSource _suggestionsLifetime = new();

    public JobCompletionWindow()
    {
        InitializeComponent();
        PerformedByInput.AsyncPopulator = SuggestPerformersAsync;
        // Acts only when a member item is chosen and changing the performer is allowed; it returns
        // early after dispose because the handler stays attached.
        PerformedByInput.SelectionCommitted += item =>
        {
            if (_disposed)
                return;

            if (item is JobMemberDto member &&
                DataContext is JobCompletionViewModel model &&
                model.CanChangePerformer)
            {
                _showAllPerformersForText = null;
                // Recorded before SelectPerformer so the text update that follows matches it and
                // yields no suggestions.
                _acceptedPerformerText = member.DisplayName;
                model.SelectPerformer(member);
                PerformedByInput.IsDropDownOpen = false;
            }
        };
        // Tunnel routing lets this handler see Down and F4 before the key reaches the box's own
        // handling.
        PerformedByInput.AddHandler(InputElement.KeyDownEvent, OnPerformerKeyDown, RoutingStrategies.Tunnel);
        Closed += (_, _) => Dispose();
    }

    public JobCompletionWindow(JobCompletionViewModel model) : this()
    {
        // Seeding with the current performer stops the initial text from triggering suggestions.
        _acceptedPerformerText = model.PerformedBy;
        DataContext = model;
        HasUnsavedChanges = () => model.IsDirty;
        HasPendingOperation = () => model.IsBusy;

        Opened += async (_, _) =>
        {
            // Start in the work section when recording a completion; in
            // stock-only mode the supply lines are the only input.
            if (model.IsCompletion)
                WorkDoneInput.Focus();

            // Focus is set first, so the user can type while stock loads.
            await model.LoadStockAsync();
        };

        // On success the draft raises this; the window closes without asking.
        model.Saved += CloseWithoutPrompt;
        model.PropertyChanged += OnModelChanged;

        Closed += (_, _) =>
        {
            model.Saved -= CloseWithoutPrompt;
            model.PropertyChanged -= OnModelChanged;
        };
    }

    /// <summary>
    /// Opens the job's completion draft in this window. Returns whether a job
    /// completion was recorded so the calling page can refresh.
    /// </summary>
    internal static async Task<bool> ShowForAsync(
        Window owner,
        JobEditorViewModel editor,
        bool itemsOnly,
        Action<JobCompletionWindow>? track = null)
    {
        var sessions = AppBootstrapper.Services.GetRequiredService<UserSessionStore>();
        // A null draft means there is nothing to show, so no completion is reported.
        var draft = editor.CreateCompletionDraft(itemsOnly, sessions.DisplayName, sessions.AccountId);
        if (draft is null)
            return false;

        var saved = false;
        // The closure captures the local, so a save raised while the dialog is open flips the
        // result.
        Action markSaved = () => saved = true;
        draft.Saved += markSaved;

        var window = new JobCompletionWindow(draft);
        track?.Invoke(window);
        try
        {
            await window.ShowRememberedDialogAsync(owner);
        }
        finally
        {
            // Unhooking and closing the draft sit in finally, so they run even if showing the
            // dialog throws.
            draft.Saved -= markSaved;
            await editor.CloseCompletionDraftAsync();
        }

        if (!saved)
            return false;

        // The completion was recorded, so the job can take an invoice from
        // what was just supplied.
        if (draft.RaiseInvoice && draft.CanRaiseInvoice && draft.CompletedJob is { } job)
        {
            // A failure here is reported on the editor, but the result stays true because the
            // completion was already saved.
            var problem = await InvoiceWindows.RaiseAsync(owner, new InvoiceSource(
                job.OrganizationId, InvoiceLinkKind.Job, job.JobId, job.Revision,
                CompletionId: draft.CompletionId));
            if (problem is not null)
                editor.ErrorMessage = "Job completed. " + problem;
        }

        return true;
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Leave when access to the job is revoked. Deliberately silent --
        // no prompt, because by then the user's access is already gone.
        if (e.PropertyName == nameof(JobCompletionViewModel.CanView) &&
            DataContext is JobCompletionViewModel { CanView: false })
            CloseWithoutPrompt();
    }

    /// <summary>
    /// A plain Close, unlike the prompt-free close used after a save or a loss of access.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void OnShowPerformers(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not JobCompletionViewModel model ||
            !model.CanChangePerformer)
            return;

        // A second press closes the list and leaves show-all mode.
        if (PerformedByInput.IsDropDownOpen)
        {
            _showAllPerformersForText = null;
            PerformedByInput.IsDropDownOpen = false;
            return;
        }

        // Snapshot of the current text, so the next populate with this exact text lists everyone.
        _showAllPerformersForText = PerformedByInput.Text ?? string.Empty;
        PerformedByInput.Focus();
        PerformedByInput.IsDropDownOpen = true;
    }

    private void OnPerformerKeyDown(object? sender, KeyEventArgs e)
    {
        // Only when the list is closed, since these keys open it.
        if (!PerformedByInput.IsDropDownOpen && (e.Key is Key.Down or Key.F4))
            _showAllPerformersForText = PerformedByInput.Text ?? string.Empty;
    }

    private async void OnUseLatest(object? sender, RoutedEventArgs e)
    {
        // Does nothing while busy; with dirty entries it asks first, and a declined confirmation
        // leaves the draft unchanged.
        if (DataContext is not JobCompletionViewModel model ||
            model.IsBusy ||
            (model.IsDirty &&
             !await JobDraftConfirmation.ShowAsync(this,
                 "Discard these unsaved entries and load the latest job?")))
            return;

        await model.UseLatestAsync();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set first so handlers and suggestion calls still running treat the window as gone.
        _disposed = true;
        _suggestionsLifetime.Cancel();
        _suggestionsLifetime.Dispose();
        GC.SuppressFinalize(this);
    }

    private async Task<IEnumerable<object>> SuggestPerformersAsync(
        string text,
        CancellationToken token)
    {
        if (_disposed || !PerformedByInput.IsKeyboardFocusWithin)
            return [];

        // Any edit ends show-all mode. For example, after Down with "Jo", the text "Jo" lists all
        // performers, while typing "Joh" filters by "Joh".
        if (text != _showAllPerformersForText)
            _showAllPerformersForText = null;
        if (_showAllPerformersForText is null && text == _acceptedPerformerText)
            return [];

        var filter = _showAllPerformersForText is null ? text : string.Empty;
        // Linked so either the autocomplete's token or disposal cancels the request.
        using var requestLifetime = CancellationTokenSource.CreateLinkedTokenSource(token, _suggestionsLifetime.Token);

        var members = DataContext is JobCompletionViewModel model
            ? await model.SuggestPerformersAsync(filter, requestLifetime.Token)
            : [];

        // Rechecked after the await, since the window may have closed, focus moved or the request
        // been cancelled meanwhile.
        return !_disposed && PerformedByInput.IsKeyboardFocusWithin && !requestLifetime.IsCancellationRequested
            ? members
            : [];
    }
}

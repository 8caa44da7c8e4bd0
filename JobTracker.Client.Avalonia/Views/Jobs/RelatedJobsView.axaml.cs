/*
 * Shows the jobs related to a quote or invoice editor, or works as a job picker. Configure builds
 * a list model and grid for one editor, while ConfigurePicker takes an existing model, hides the
 * toolbar and drops the fifth column. Either must run before Loaded, because StartAsync returns
 * early while Model is null. StartAsync subscribes to the editor, the list model and server
 * events, then refreshes, and Stop on Unloaded removes those handlers. Opening a row raises Picked
 * in picker mode and otherwise opens the job window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Jobs;
using System.Windows.Input;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Client.Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class RelatedJobsView : UserControl
{
    /// <summary>
    /// Raised only in picker mode, with the selected job, when a row is opened.
    /// </summary>
    public event System.Action<JobDto>? Picked;

    QuoteEditorViewModel? _quote;

    InvoiceEditorViewModel? _invoice;

    /// <summary>
    /// Set by ConfigurePicker: opening then raises Picked, and UpdateActions leaves the buttons
    /// alone.
    /// </summary>
    bool _picker;

    /// <summary>
    /// Stops a repeated Loaded from subscribing twice, and stops Stop from unsubscribing when
    /// StartAsync never ran.
    /// </summary>
    bool _active;

    ServerEventsService? _events;

    public RelatedJobsView()
    {
        // Set locally so no inherited context is read as Model; it stays null until Configure or
        // ConfigurePicker assigns one.
        DataContext = null;
        InitializeComponent();
        Loaded += async (_, _) => await StartAsync();
        Unloaded += (_, _) => Stop();
    }

    RelatedJobsListViewModel? Model => DataContext as RelatedJobsListViewModel;

    /// <summary>
    /// Prefers the quote's organization, then the invoice's; in picker mode neither is set, so this
    /// is Guid.Empty.
    /// </summary>
    Guid OrganizationId => _quote?.OrganizationId ?? _invoice?.OrganizationId ?? Guid.Empty;

    /// <summary>
    /// Null when the model disallows selection, which turns unlink and open into no-ops.
    /// </summary>
    JobDto? Selected => Model is { CanSelect: true } model ? model.Selected?.Job : null;

    bool CanLink => _quote?.CanLinkJobs == true || _invoice?.CanLinkJobs == true;

    InvoiceLinkDto? InvoiceLink(Guid jobId)
    {
        // Matches only Job-kind links for this record; null without an invoice or a match.
        return _invoice?.Links.FirstOrDefault(link => link.Kind == InvoiceLinkKind.Job && link.RecordId == jobId);
    }

    ContextMenu? RowMenu(object? item)
    {
        if (item is not JobListItemViewModel row || Model is null)
        {
            return null;
        }
        // Selects the clicked row first so that the menu command's OpenAsync acts on that row.
        Model.Selected = row;
        ContextMenu menu = new();
        menu.Items.Add(new MenuItem { Header = _picker ? "Link job" : "Open job", Command = new AsyncRelayCommand(OpenAsync) });
        return menu;
    }

    public void Configure(QuoteEditorViewModel quote)
    {
        _quote = quote;
        ConfigureList();
    }

    public void Configure(InvoiceEditorViewModel invoice)
    {
        _invoice = invoice;
        ConfigureList();
    }

    void ConfigureList()
    {
        IServiceProvider services = AppBootstrapper.Services;
        // Purpose supplies each row's text for the fifth column; the ids tie the list to whichever
        // editor was configured.
        DataContext = new RelatedJobsListViewModel(services.GetRequiredService<IJobsClientService>(), services.GetRequiredService<OrganizationSessionStore>(), OrganizationId, _quote?.QuoteId, _invoice?.InvoiceId, false, Purpose);
        // Index 4 is the column that ConfigurePicker removes, so both depend on the XAML column
        // order.
        JobsGrid.Columns[4].Header = _invoice is null ? "Customer match" : "Link";
        ConfigureGrid(DirectoryGridKind.RelatedJobs);
        UpdateActions();
    }

    internal void ConfigurePicker(RelatedJobsListViewModel model)
    {
        _picker = true;
        Toolbar.IsVisible = false;
        JobsGrid.Columns.RemoveAt(4);
        DataContext = model;
        ConfigureGrid(DirectoryGridKind.JobPicker);
    }

    async Task StartAsync()
    {
        if (_active || Model is null)
        {
            return;
        }
        _active = true;
        if (_quote is not null)
        {
            _quote.PropertyChanged += ParentChanged;
        }
        if (_invoice is not null)
        {
            _invoice.PropertyChanged += ParentChanged;
        }
        Model.PropertyChanged += ParentChanged;
        // Without a built service provider, no live server updates reach this list.
        if (AppBootstrapper.IsBuilt)
        {
            _events = AppBootstrapper.Services.GetRequiredService<ServerEventsService>();
            _events.WorkspaceChanged += Changed;
            _events.ConnectionRestored += Restored;
        }
        UpdateActions();
        // Refreshes only after subscribing, so the edits that follow still update the buttons.
        await Model.RefreshAsync();
    }

    void Stop()
    {
        if (!_active)
        {
            return;
        }
        _active = false;
        if (_quote is not null)
        {
            _quote.PropertyChanged -= ParentChanged;
        }
        if (_invoice is not null)
        {
            _invoice.PropertyChanged -= ParentChanged;
        }
        if (Model is not null)
        {
            Model.PropertyChanged -= ParentChanged;
        }
        if (_events is not null)
        {
            _events.WorkspaceChanged -= Changed;
            _events.ConnectionRestored -= Restored;
        }
    }

    Task Restored(bool reconnected, CancellationToken cancellation)
    {
        if (cancellation.IsCancellationRequested || Model is null)
        {
            return Task.CompletedTask;
        }
        return Model.RefreshAsync();
    }

    Task Changed(WorkspaceChangedEvent e, CancellationToken cancellation)
    {
        // Only changes to jobs, quotes or invoices in this organization trigger a refresh, through
        // Restored.
        bool match = e.OrganizationId == OrganizationId && e.Kind is WorkspaceChangeKind.Jobs or WorkspaceChangeKind.Quotes or WorkspaceChangeKind.Invoices;
        return match ? Restored(false, cancellation) : Task.CompletedTask;
    }

    void ParentChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdateActions();

    void OnSelection(object? sender, SelectionChangedEventArgs e) => UpdateActions();

    void UpdateActions()
    {
        if (LinkButton is null || _picker)
        {
            return;
        }
        JobDto? selected = Selected;
        LinkButton.IsEnabled = CanLink;
        // For a quote, an archived selected job cannot be unlinked; an invoice allows it whenever
        // CanLink holds.
        UnlinkButton.IsEnabled = CanLink && selected is not null && (_invoice is not null || !selected.IsArchived);
        CreateButton.IsVisible = _quote is not null;
        CreateButton.IsEnabled = _quote?.CanCreateJob == true;
    }

    void ConfigureGrid(DirectoryGridKind kind)
    {
        RelatedJobsListViewModel model = Model!;
        // Unknown columns sort by Updated. A null column also forces descending, so clearing the
        // sort gives newest updates first.
        PersonalDirectoryGrid.Configure(JobsGrid, kind, AppBootstrapper.Services.GetRequiredService<DirectoryGridSettings>(), message => model.ErrorMessage = message, (column, descending) => model.SetSort(column switch
        {
            DirectoryColumn.JobNumber => JobListColumn.JobNumber,
            DirectoryColumn.Title => JobListColumn.Job,
            DirectoryColumn.Customer => JobListColumn.Customer,
            DirectoryColumn.Status => JobListColumn.Status,
            _ => JobListColumn.Updated,
        }, column is null || descending), RowMenu);
    }

    string? Purpose(JobDto job)
    {
        // For a quote, the text is "Different customer" when the quote's link flags
        // CustomerDiffers, else null. For an invoice, it is the matching link's own Purpose.
        return _invoice is null
            ? _quote?.Jobs.FirstOrDefault(link => link.JobId == job.JobId)?.CustomerDiffers == true ? "Different customer" : null
            : InvoiceLink(job.JobId)?.Purpose;
    }

    void OnCreate(object? sender, RoutedEventArgs e)
    {
        if (_quote?.CanCreateJob == true)
        {
            _quote.CreateJobCommand.Execute(null);
        }
    }

    async void OnLink(object? sender, RoutedEventArgs e)
    {
        // Needs a window to own the picker dialog; otherwise nothing happens.
        if (!CanLink || TopLevel.GetTopLevel(this) is not Window owner || Model is null)
        {
            return;
        }
        try
        {
            JobDto? job = await DocumentLinkPickerWindow.ChooseJobAsync(owner, OrganizationId, _quote?.QuoteId, _invoice?.InvoiceId);
            if (job is not null)
            {
                await SetLinkAsync(job, true);
            }
        }
        catch
        {
            // async void handler, so every failure from the dialog or the link call is shown here
            // instead of escaping.
            Model.ErrorMessage = "Could not open the job picker.";
        }
    }

    async void OnUnlink(object? sender, RoutedEventArgs e)
    {
        if (Selected is { } job)
        {
            await SetLinkAsync(job, false);
        }
    }

    async Task SetLinkAsync(JobDto job, bool attach)
    {
        if (!CanLink || Model is null)
        {
            return;
        }
        // Each editor applies the change in its own way; the quote takes the job itself, the
        // invoice a Job-kind link.
        if (_quote is not null)
        {
            await _quote.SetJobLinkAsync(job, attach);
        }
        if (_invoice is not null)
        {
            await _invoice.SetLinkAsync(new InvoiceLinkDto { Kind = InvoiceLinkKind.Job, RecordId = job.JobId }, attach);
        }
        // Reloads so the rows reflect the new link state.
        await Model.RefreshAsync();
    }

    async void OnOpen(object? sender, RoutedEventArgs e) => await OpenAsync();

    async Task OpenAsync()
    {
        if (Selected is not { } job || Model is null)
        {
            return;
        }
        if (_picker)
        {
            // Hands the job back to the picker's host instead of opening a window.
            Picked?.Invoke(job);
            return;
        }
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        try
        {
            // A null result means success, which clears any earlier error text.
            Model.ErrorMessage = await LinkedDocumentWindows.OpenJobAsync(owner, OrganizationId, job.JobId) ?? string.Empty;
        }
        catch
        {
            Model.ErrorMessage = "The job could not be opened.";
        }
    }

    async void OnCell(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // Acts only on a left-button double-click over a job row.
        if (e.PointerPressedEventArgs.ClickCount != 2 || e.PointerPressedEventArgs.GetCurrentPoint(e.Cell).Properties.IsLeftButtonPressed == false || e.Row.DataContext is not JobListItemViewModel row || Model is null)
        {
            return;
        }
        // Marked handled before the await so the grid does not also process the double-click.
        e.PointerPressedEventArgs.Handled = true;
        Model.Selected = row;
        await OpenAsync();
    }

    async void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Enter opens the current selection, the same as a double-click.
        e.Handled = true;
        await OpenAsync();
    }
}

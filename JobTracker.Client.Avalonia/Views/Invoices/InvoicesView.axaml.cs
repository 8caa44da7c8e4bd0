/*
 * Code-behind for an invoice list grid backed by an InvoiceListViewModel, used in three ways: as
 * the main list (ConfigureMain), embedded under a job or quote editor (the Configure overloads),
 * or as a picker (ConfigurePicker) that raises Picked instead of opening windows. Configure stores
 * a parent view model and two delegates that SetContext re-reads whenever the parent, the
 * organization session or connection access changes. StartAsync and Stop attach and detach those
 * subscriptions and the server-event handlers around Loaded and Unloaded. Row actions check the
 * model's flags, open child windows owned by the hosting Window, and reload the list afterwards.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Avalonia.Windows.Invoices;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.Enums;
using System.ComponentModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using JobTracker.Client.Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Enums.Invoices;

namespace JobTracker.Client.Avalonia.Views.Invoices;

public partial class InvoicesView : UserControl
{
    /// <summary>
    /// Created in the constructor; ApplyLayout pushes the model's saved column order, visibility,
    /// widths and sort into the grid through it.
    /// </summary>
    private readonly WorkspaceGridLayout<InvoiceListColumn> _layout;
    /// <summary>
    /// Parent editor and delegates set by Configure; all null in main mode, and the source delegate
    /// yields null while the job or quote is unsaved.
    /// </summary>
    private INotifyPropertyChanged? _parent;
    private Func<InvoiceSource?>? _source;
    private Func<bool>? _allowWrite;
    /// <summary>
    /// True between StartAsync and Stop, so handlers are attached at most once and Stop is a no-op
    /// when nothing is attached.
    /// </summary>
    private bool _active;

    /// <summary>
    /// Null until ConfigurePicker or Configure assigns a list view model; every handler checks it
    /// before acting.
    /// </summary>
    private InvoiceListViewModel? Model => DataContext as InvoiceListViewModel;

    public event Action<InvoiceSummaryDto>? Picked;

    public InvoicesView()
    {
        // An explicit null keeps Model null instead of picking up a context inherited from the
        // parent until a Configure method runs.
        DataContext = null;
        InitializeComponent();

        // Each column is tagged with its key and the member it sorts by.
        var columns = Enum.GetValues<InvoiceListColumn>();
        // Pairs by index the enum value, the grid column and SortMember, so XAML column order,
        // enum declaration order and SortMember must match; fewer grid columns or SortMember
        // entries than enum values makes the indexing throw.
        for (var i = 0; i < columns.Length; i++)
        {
            InvoiceGrid.Columns[i].Tag = columns[i];
            InvoiceGrid.Columns[i].SortMemberPath = SortMember[i];
        }

        // Header sort clicks, reorders and resizes are forwarded to the model; with no model they
        // are dropped.
        _layout = InvoiceGrid.ConfigureLayout<InvoiceListColumn>(
            Label,
            column => Model?.SortBy(column),
            order => Model?.SetColumnOrder(order),
            widths => Model?.SetColumnWidths(widths),
            HeaderMenu,
            RowMenu);

        // Registers ApplyLayout against the model's Layout property, so layout changes flow from
        // the model into the grid.
        InvoiceGrid.ObserveLayout<InvoiceListViewModel>(ApplyLayout, nameof(InvoiceListViewModel.Layout));

        // The list watches the app-wide server events, so its subscriptions follow its own visibility.
        Loaded += async (_, _) => await StartAsync();
        // Detaching on Unload stops the shared services from calling into a view that is no longer
        // shown.
        Unloaded += (_, _) => Stop();
    }

    /// <summary>
    /// Indexed by enum position, e.g. the third enum value sorts by CustomerName.
    /// </summary>
    private static readonly string[] SortMember =
    [
        "InvoiceReference", "Title", "CustomerName", "Status", "DueDate",
        "CurrencyCode", "Total", "Balance", "UpdatedUtc"
    ];

    /// <summary>
    /// Only Updated gets custom text; every other column shows its enum name unchanged.
    /// </summary>
    private static string Label(InvoiceListColumn key) =>
        key switch
        {
            InvoiceListColumn.Updated => "Last updated",
            _ => key.ToString()
        };

    private void ApplyLayout(InvoiceListViewModel model)
    {
        var layout = model.Layout;
        _layout.Apply(layout.GetColumnOrder(), layout.VisibleColumns, layout.ColumnWidths,
            layout.SortBy, layout.SortDescending, true);
    }

    /// <summary>
    /// With no model the header has no menu.
    /// </summary>
    private ContextMenu? HeaderMenu() =>
        Model is { } model
            ? GridContextMenus.Columns<InvoiceListColumn>(
                Label, () => model.Layout.VisibleColumns, model.SetColumnVisible,
                model.ResetLayoutCommand, model.ResetColumnWidthsCommand)
            : null;

    /// <summary>
    /// The row's existing actions — the same ones Open and Preview / PDF expose — in a menu the
    /// row owns.
    /// </summary>
    private ContextMenu? RowMenu(object? item)
    {
        // Non-invoice rows, or a model that cannot view, get no menu.
        if (item is not InvoiceSummaryDto invoice || Model is not { CanView: true } model)
        {
            return null;
        }

        // Selecting first matters because OpenAsync and PreviewAsync act on model.Selected, not on
        // the item passed here.
        model.Selected = invoice;

        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem
        {
            Header = model.IsPicker ? "Link invoice" : "Open invoice",
            Command = new AsyncRelayCommand(() => OpenAsync(false))
        });
        if (!model.IsPicker && model.CanPreview)
        {
            menu.Items.Add(new MenuItem
            {
                Header = "Preview / PDF",
                Command = new AsyncRelayCommand(PreviewAsync)
            });
        }

        return menu;
    }

    private async void OnPreview(object? sender, RoutedEventArgs e) => await PreviewAsync();

    private async Task PreviewAsync()
    {
        // The preview dialog needs a Window owner, so a view not hosted in one does nothing.
        if (Model is not { CanPreview: true } model || model.Selected is not { } invoice ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // The window fetches the invoice itself, so the row only carries its identity.
        try
        {
            // The window is disposed once its dialog closes.
            using var preview = InvoiceDocumentWindow.Create(
                model.OrganizationId, invoice.InvoiceId, InvoiceDocumentKind.Invoice, false);
            await preview.ShowRememberedDialogAsync(owner);
        }
        catch
        {
            // Any failure while creating or showing the preview is turned into this message on the
            // model.
            model.ErrorMessage = "The invoice preview could not be opened.";
        }
    }

    /// <summary>
    /// Picker mode: lists the invoices of the given source and reports the chosen one through
    /// <see cref="Picked"/>.
    /// </summary>
    public void ConfigurePicker(InvoiceListViewModel model, InvoiceSource source)
    {
        // Picker mode sets the model directly and leaves the parent and delegates untouched, so
        // SetContext only calls RefreshAccess for it.
        DataContext = model;
        model.SetContext(true, source, false, true);
    }

    /// <summary>
    /// No parent and no source; with no write delegate SetContext passes true for write access.
    /// </summary>
    public void ConfigureMain() => Configure(null, null, null);

    /// <summary>
    /// Writes are allowed only while the job is idle, clean, not being edited and not archived.
    /// </summary>
    public void Configure(JobEditorViewModel job) => Configure(
        job, 
        () => job.SavedJob is { } saved ? new InvoiceSource(
            saved.OrganizationId, InvoiceLinkKind.Job, saved.JobId, saved.Revision, null, null) : null,
        () => !job.IsBusy && !job.IsDirty && !job.IsEditing && !job.IsArchived);

    public void Configure(QuoteEditorViewModel quote) => Configure(
        quote,
        () => quote.SavedQuote is { } saved ? new InvoiceSource(
            saved.OrganizationId, InvoiceLinkKind.Quote, saved.QuoteId, saved.Revision,
            quote.SelectedVersion?.Version, null) : null,
        () => quote.CanAct);

    private void Configure(INotifyPropertyChanged? parent, Func<InvoiceSource?>? source,
        Func<bool>? allowWrite)
    {
        // Stopping first removes ParentChanged from the old parent before _parent is replaced;
        // otherwise the old parent would keep calling in and a later Stop would unsubscribe from
        // the wrong object.
        Stop();
        _parent = parent;
        _source = source;
        _allowWrite = allowWrite;

        DataContext = AppBootstrapper.Services.GetRequiredService<InvoiceListViewModel>();
        SetContext();

        // Loaded has already fired for a loaded view, so subscriptions start here instead, without
        // awaiting.
        if (IsLoaded)
        {
            _ = StartAsync();
        }
    }

    private void SetContext()
    {
        if (Model is { IsPicker: false } model)
        {
            // Both delegates are invoked on every call, so the source reflects the parent's latest
            // save and revision.
            model.SetContext(_parent is not null, _source?.Invoke(), _allowWrite?.Invoke() ?? true,
                false);
        }
        else
        {
            Model?.RefreshAccess();
        }
    }

    private async Task StartAsync()
    {
        // Bails out when already active, when the service container is not built yet, or when no
        // model has been set.
        if (_active || !AppBootstrapper.IsBuilt || Model is not { } model)
        {
            return;
        }

        _active = true;
        if (_parent is not null)
        {
            _parent.PropertyChanged += ParentChanged;
        }
        var services = AppBootstrapper.Services;
        var events = services.GetRequiredService<ServerEventsService>();
        events.WorkspaceChanged += Changed;
        events.ConnectionRestored += Restored;
        services.GetRequiredService<OrganizationSessionStore>().PropertyChanged += AccessChanged;
        services.GetRequiredService<ConnectionAccessState>().PropertyChanged += AccessChanged;
        // Context is refreshed before the reload so the reload uses the current source and access.
        SetContext();
        await model.ReloadAsync();
    }

    /// <summary>
    /// Must stay the exact mirror of StartAsync; any handler added there needs a matching removal
    /// here.
    /// </summary>
    private void Stop()
    {
        if (!_active)
        {
            return;
        }

        _active = false;
        if (_parent is not null)
        {
            _parent.PropertyChanged -= ParentChanged;
        }
        // Relies on the container returning the same instances as in StartAsync, otherwise the
        // removals miss.
        var services = AppBootstrapper.Services;
        var events = services.GetRequiredService<ServerEventsService>();
        events.WorkspaceChanged -= Changed;
        events.ConnectionRestored -= Restored;
        services.GetRequiredService<OrganizationSessionStore>().PropertyChanged -= AccessChanged;
        services.GetRequiredService<ConnectionAccessState>().PropertyChanged -= AccessChanged;
    }

    private void ParentChanged(object? _, PropertyChangedEventArgs e)
    {
        // nameof yields only the member name, so the JobEditorViewModel names also match the
        // same-named quote editor properties.
        if (e.PropertyName is nameof(JobEditorViewModel.IsSaved) or
            nameof(JobEditorViewModel.IsDirty) or nameof(JobEditorViewModel.CanAct) or
            nameof(JobEditorViewModel.IsBusy) or nameof(JobEditorViewModel.IsEditing) or
            nameof(QuoteEditorViewModel.SelectedVersion) or nameof(JobEditorViewModel.Revision))
        {
            SetContext();
        }
    }

    private void AccessChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Store changes can arrive off the UI thread; the handler re-posts itself to the UI thread
        // and runs SetContext there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => AccessChanged(sender, e));
            return;
        }

        SetContext();
    }

    /// <summary>
    /// Reloads after a reconnection unless cancelled; the flag argument is ignored.
    /// </summary>
    private Task Restored(bool _, CancellationToken ct) =>
        !ct.IsCancellationRequested && Model is { } model ? model.ReloadAsync() : Task.CompletedTask;

    private async Task Changed(WorkspaceChangedEvent change, CancellationToken ct)
    {
        // Changes for other organizations are ignored.
        if (Model is not { } model || change.OrganizationId != model.OrganizationId || ct.IsCancellationRequested)
        {
            return;
        }

        // A column-preference change reshapes the list.
        if (change.Kind == WorkspaceChangeKind.PersonalPreferences)
        {
            // A PersonalPreferences change first refreshes preferences, then also falls through to
            // the reload below.
            await model.RefreshPreferencesAsync();
        }

        // Customer edits can change the names joined into the list.
        if (change.Kind is WorkspaceChangeKind.Customers or WorkspaceChangeKind.PersonalPreferences or
            WorkspaceChangeKind.Invoices or WorkspaceChangeKind.Jobs)
        {
            await model.ReloadAsync();
        }
    }

    private async void OnAttach(object? sender, RoutedEventArgs e)
    {
        if (Model is not { CanAttach: true, Source: { } source } model ||
            TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        try
        {
            var picked = await DocumentLinkPickerWindow.ChooseInvoiceAsync(window, source);
            // The source may have changed while the dialog was open; the link is applied only if
            // it still names the same record.
            if (picked is not null && model.Source?.RecordId == source.RecordId)
            {
                await model.SetLinkAsync(picked, true);
            }
        }
        catch
        {
            model.ErrorMessage = "Could not open the invoice picker.";
        }
    }

    private async void OnDetach(object? sender, RoutedEventArgs e)
    {
        if (Model is not { CanDetach: true, Selected: { } invoice } model
            || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        // Confirmation is asked only for invoices linked to a quote version; others are detached
        // directly.
        if (invoice.LinkedQuoteVersion is { } version
            && !await InvoiceWindows.ConfirmDetachSourceAsync(window, version))
        {
            return;
        }

        await model.SetLinkAsync(invoice, false);
    }

    private async void OnPrevious(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.MoveAsync(-1);
        }
    }

    private async void OnNext(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.MoveAsync(1);
        }
    }

    private async void OnCreate(object? sender, RoutedEventArgs e) => await OpenAsync(create: true);

    private async void OnOpen(object? sender, RoutedEventArgs e) => await OpenAsync(create: false);

    private async void OnCell(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // Only a left-button double-click opens a row.
        if (e.PointerPressedEventArgs.ClickCount != 2 ||
            !e.PointerPressedEventArgs.GetCurrentPoint(e.Cell).Properties.IsLeftButtonPressed ||
            Model is not { } model)
        {
            return;
        }

        e.PointerPressedEventArgs.Handled = true;
        // Selects the clicked row so OpenAsync acts on it rather than on an earlier selection.
        if (e.Row.DataContext is InvoiceSummaryDto invoice)
        {
            model.Selected = invoice;
        }

        await OpenAsync(create: false);
    }

    private async void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await OpenAsync(create: false);
        }
    }

    private async Task OpenAsync(bool create)
    {
        // && binds tighter than ||, so this reads (create && !CanCreate) || (!create &&
        // !HasSelection): creating needs CanCreate, opening needs a selection.
        if (Model is not { CanView: true, IsWorking: false } model ||
            TopLevel.GetTopLevel(this) is not Window window ||
            create && !model.CanCreate || !create && !model.HasSelection)
        {
            return;
        }

        // In picker mode create does nothing and open only reports the selection through Picked.
        if (model.IsPicker)
        {
            if (!create && model.HasSelection && model.Selected is { } chosen)
            {
                Picked?.Invoke(chosen);
            }

            return;
        }

        // IsWorking makes the guard above reject new calls until finally resets it.
        model.IsWorking = true;
        try
        {
            if (create)
            {
                if (model.Source is { } source)
                {
                    // RaiseAsync returns an error text or null; on error the reload below is
                    // skipped.
                    if (await InvoiceWindows.RaiseAsync(window, source) is { } error)
                    {
                        model.ErrorMessage = error;
                        return;
                    }
                }
                else
                {
                    // Without a source the window opens with no detail for a new invoice.
                    await InvoiceWindows.ShowAsync(window, model.OrganizationId, null);
                }
            }
            else if (model.Selected is { } invoice)
            {
                // The row is a summary, so the full invoice is fetched before the window opens.
                var response = await AppBootstrapper.Services.GetRequiredService<IInvoicesClientService>()
                    .GetAsync(new GetInvoiceRequest { OrganizationId = model.OrganizationId,
                        InvoiceId = invoice.InvoiceId });
                if (response is not { Success: true, Data: { } detail })
                {
                    model.ErrorMessage = response.ErrorMessage ?? "The invoice is unavailable.";
                    return;
                }

                await InvoiceWindows.ShowAsync(window, model.OrganizationId, detail);
            }

            // Reached only when no error returned early; picks up changes made in the window.
            await model.ReloadAsync();
        }
        catch
        {
            model.ErrorMessage = "The invoice window could not be opened. Refresh to check your records.";
        }
        finally
        {
            model.IsWorking = false;
        }
    }
}

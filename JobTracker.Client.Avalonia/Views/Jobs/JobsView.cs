/*
 * Hosts the jobs grid for a JobsViewModel and connects its columns, sorting, layout, context
 * menus, F2 key and card printing to that view model. When the view model asks for an editor,
 * quick editor or sign-off, a window is opened under `_owner` and tracked in `_windows` under the
 * requesting editor object, so a repeat request brings the existing window forward. A window's
 * entry is removed again when it closes or its dialog returns. While the view is loaded, a
 * one-minute timer refreshes calendar date cues, and theme changes reapply the date colours.
 * Editors and sign-off windows open only after `_owner` has been set, either by loading or by one
 * of the public entry points.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Avalonia.Windows.Jobs;
using JobTracker.Client.Core.Enums.Jobs;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobsView : UserControl
{
    /// <summary>
    /// Set only by the view-model constructor; while it is null, OpenEditor returns without opening
    /// anything.
    /// </summary>
    private IOrganizationAddressClientService _addresses;
    /// <summary>
    /// Owner for every dialog opened here; OnLoaded replaces it with the view's own top-level
    /// window on each load.
    /// </summary>
    private Window _owner;
    /// <summary>
    /// Starts as null, so the first pane resize always applies one of the two filter layouts; after
    /// that the layout is rebuilt only when the width crosses the threshold.
    /// </summary>
    private bool? _compactPaneFilters;
    /// <summary>
    /// Holds one window per editor object, covering full editors, quick editors and sign-off
    /// editors, and each close or finished dialog removes its entry.
    /// </summary>
    private readonly Dictionary<object, JobDocumentWindow> _windows = [];
    /// <summary>
    /// Runs only between Loaded and Unloaded.
    /// </summary>
    private readonly DispatcherTimer _dateTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly WorkspaceGridLayout<JobListColumn> _gridLayout;

    public JobsView()
    {
        InitializeComponent();
        ConfigureColumns();
        // The callbacks read ViewModel lazily because DataContext is still null here when the
        // view-model constructor chains to this one; user sorting, column reordering and resizing
        // are forwarded to the view model.
        _gridLayout = JobList.ConfigureLayout<JobListColumn>(
            ColumnLabel,
            key => ViewModel?.SortBy(key),
            order => ViewModel?.SetColumnOrder(order),
            widths => ViewModel?.SetColumnWidths(widths),
            CreateHeaderMenu,
            item => item is JobListRowViewModel row ? CreateRowMenu(row) : null);
        // Opening a row runs the Open row action; any item that is not a JobListRowViewModel
        // becomes a completed no-op.
        JobList.OnOpenRow(item =>
            item is JobListRowViewModel row
                ? ViewModel?.RunRowActionAsync(row, JobRowAction.Open) ?? Task.CompletedTask
                : Task.CompletedTask);
        // Registered for the tunnel phase, so OnJobKeyDown sees the key before the focused cell or
        // grid handles it.
        JobList.AddHandler(InputElement.KeyDownEvent, OnJobKeyDown, RoutingStrategies.Tunnel);
        JobList.ObserveLayout<JobsViewModel>(_ => ApplyLayout(), nameof(JobsViewModel.Layout));
        // The print button also depends on IsBusy and CanPrint, so it is recomputed when either
        // changes, not only when the selection changes.
        JobList.ObserveLayout<JobsViewModel>(_ => UpdatePrintAction(), nameof(JobsViewModel.IsBusy),
            nameof(JobsViewModel.CanPrint));
        JobList.ObserveLayout<JobsViewModel>(model =>
        {
            // One JobSplitView is created when IsSplit turns on and kept while it stays on, and
            // the content is cleared when IsSplit turns off.
            if (!model.IsSplit)
                SplitContent.Content = null;
            else if (SplitContent.Content is not JobSplitView)
                SplitContent.Content = new JobSplitView(model);
        }, nameof(JobsViewModel.IsSplit));
        ActualThemeVariantChanged += (_, _) => ApplyDateColours();
        _dateTimer.Tick += async (_, _) => await RefreshDateCuesAsync();
        // Refreshing once at load means the date cues are current straight away instead of after
        // the first one-minute tick.
        Loaded += async (_, _) =>
        {
            await RefreshDateCuesAsync();
            _dateTimer.Start();
        };
        Unloaded += (_, _) => _dateTimer.Stop();
    }

    public JobsView(JobsViewModel viewModel, IOrganizationAddressClientService addresses) : this()
    {
        DataContext = viewModel;
        _addresses = addresses;
        viewModel.EditorRequested += OpenEditor;
        // The callback stores the sign-off window in `_windows`, so CloseWindows can close it and
        // CaptureConverted can find it; the finally block drops the entry even if showing the
        // dialog throws.
        viewModel.SignOffRequested += async editor =>
        {
            if (_owner == null) return;
            try
            {
                await JobCompletionWindow.ShowForAsync(_owner, editor, false,
                    window => _windows[editor] = window);
            }
            finally
            {
                _windows.Remove(editor);
            }
        };
        viewModel.QuickEditorRequested += OpenQuickEditor;
        viewModel.EditorsClosed += CloseWindows;
        // When a quick capture becomes a job, its quick window is closed without asking the user.
        viewModel.CaptureConverted += quick =>
        {
            if (_windows.TryGetValue(quick, out var window)) window.CloseWithoutPrompt();
        };
        // A second Loaded handler, which runs alongside the one added by the parameterless
        // constructor.
        Loaded += OnLoaded;
    }

    public JobsViewModel ViewModel => DataContext as JobsViewModel;

    public Task OpenLinkedJobAsync(JobDto job, Window owner)
    {
        // If no owner is passed, the window containing this view is used; the cast gives null when
        // that top level is not a Window.
        _owner = owner ?? TopLevel.GetTopLevel(this) as Window;
        return ViewModel?.OpenJobCommand.ExecuteAsync(new JobListItemViewModel(job)) ?? Task.CompletedTask;
    }

    public void CreateCustomerJob(CustomerDto customer, Window owner)
    {
        _owner = owner ?? TopLevel.GetTopLevel(this) as Window;
        ViewModel?.NewJobForCustomer(customer);
    }

    public void CreateJob(Window owner)
    {
        _owner = owner ?? TopLevel.GetTopLevel(this) as Window;
        ViewModel?.NewJobCommand.Execute(null);
    }

    /// <summary>
    /// Runs on every load, so InitializeAsync is called again whenever the view is reattached.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _owner = TopLevel.GetTopLevel(this) as Window;
        if (ViewModel is { } model)
            await model.InitializeAsync();
    }

    /// <summary>
    /// Returns true only when this editor already has a tracked window, which is restored from
    /// minimized and activated.
    /// </summary>
    private bool ActivateExisting(object editor)
    {
        if (!_windows.TryGetValue(editor, out var window))
            return false;
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        return true;
    }

    private async void OpenEditor(JobEditorViewModel editor)
    {
        if (_addresses == null || _owner == null || ActivateExisting(editor))
            return;
        // RecordWindows is checked for an open window on the same organization and job under the
        // "jobs.view" key; if one is found and belongs to a different editor, this request's
        // editor is closed in the view model and no second window opens.
        if (RecordWindows.Activate(editor.OrganizationId, "jobs.view", editor.JobId, out var existing))
        {
            if (!ReferenceEquals(editor, existing))
                ViewModel?.CloseEditor(editor);
            return;
        }

        var window = new JobEditorWindow(editor, _addresses);
        _windows.Add(editor, window);
        // Closing the window drops the entry and tells the view model the editor is gone, which
        // keeps `_windows` and the view model's editors in step.
        window.Closed += (_, _) =>
        {
            _windows.Remove(editor);
            ViewModel?.CloseEditor(editor);
        };
        await RecordWindows.ShowAsync(_owner, editor.OrganizationId, "jobs.view", editor.JobId, window);
    }

    private async void OpenQuickEditor(QuickJobEditorViewModel editor)
    {
        // Quick editors skip the RecordWindows check, so only `_windows` prevents a duplicate
        // window.
        if (ActivateExisting(editor) || ViewModel is not { } workspace || _owner == null)
            return;
        var window = new QuickJobWindow(editor, workspace);
        _windows.Add(editor, window);
        window.Closed += (_, _) =>
        {
            _windows.Remove(editor);
            workspace.CloseEditor(editor);
        };
        await window.ShowRememberedAsync(_owner);
    }

    private void CloseWindows()
    {
        // A snapshot is taken because each CloseWithoutPrompt raises Closed, whose handler removes
        // entries from `_windows` while the loop is running.
        foreach (var window in _windows.Values.ToArray())
            window.CloseWithoutPrompt();
    }

    private void ConfigureColumns()
    {
        // Each width is the column's starting pixel width; a saved layout applied later in
        // ApplyLayout can override it.
        void Add(JobListColumn key, string property, double width)
            => JobList.Columns.Add(GridColumns.Text<JobListRowViewModel>(
                key, ColumnLabel(key), property, width));
        Add(JobListColumn.JobNumber, nameof(JobListRowViewModel.JobReference), 120);
        Add(JobListColumn.AssignedTo, nameof(JobListRowViewModel.AssignedToDisplay), 175);
        Add(JobListColumn.CustomerReference, nameof(JobListRowViewModel.CustomerReference), 180);
        Add(JobListColumn.Customer, nameof(JobListRowViewModel.ContactName), 180);
        Add(JobListColumn.Phone, nameof(JobListRowViewModel.Phone), 140);
        Add(JobListColumn.Email, nameof(JobListRowViewModel.Email), 210);
        Add(JobListColumn.JobAddress, nameof(JobListRowViewModel.Address), 250);
        Add(JobListColumn.PostalAddress, nameof(JobListRowViewModel.PostalAddress), 250);
        Add(JobListColumn.Created, nameof(JobListRowViewModel.CreatedDisplay), 180);
        Add(JobListColumn.Updated, nameof(JobListRowViewModel.UpdatedDisplay), 180);
    }

    /// <summary>
    /// Columns with no entry, such as Phone and Email, use their enum name as the header.
    /// </summary>
    private static string ColumnLabel(JobListColumn key) => key switch
    {
        JobListColumn.Job => "Job / Customer",
        JobListColumn.JobNumber => "Job number",
        JobListColumn.AssignedTo => "Assigned to",
        JobListColumn.CustomerReference => "Customer reference",
        JobListColumn.Customer => "Customer / Contact",
        JobListColumn.JobAddress => "Job address",
        JobListColumn.PostalAddress => "Postal address",
        JobListColumn.Created => "Created",
        JobListColumn.Updated => "Last updated",
        _ => key.ToString()
    };

    private void ApplyLayout()
    {
        if (ViewModel is not { } model)
            return;
        // The date colours come from the same Layout object, so they are reapplied whenever the
        // layout changes.
        ApplyDateColours();
        var layout = model.Layout;
        _gridLayout.Apply(layout.GetColumnOrder(), layout.VisibleColumns, layout.ColumnWidths,
            layout.SortBy, layout.SortDescending, true);
    }

    private void OnPaneSizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (JobSearch == null || ViewModel is not { IsPane: true }) return;
        // Below 660 pixels the filters wrap onto two rows: search spans three columns of row 0 and
        // the status, setting and archive filters sit in columns 0–2 of row 1. From 660 up,
        // everything is on one row with search in column 0 and those filters in columns 1–3.
        bool compact = args.NewSize.Width < 660;
        if (_compactPaneFilters == compact) return;
        _compactPaneFilters = compact;
        JobFilters.SetWrapping(compact);
        JobFilters.ColumnDefinitions = new ColumnDefinitions(compact ? "*,*,*" : "*,165,125,120");
        JobFilters.RowDefinitions = new RowDefinitions(compact ? "Auto,Auto" : "Auto");
        JobFilters.RowSpacing = compact ? 6 : 0;
        Grid.SetColumnSpan(JobSearch, compact ? 3 : 1);
        var filters = new Control[] { StatusFilter, SettingFilter, ArchiveFilter };
        for (int i = 0; i < filters.Length; i++)
        {
            Grid.SetColumn(filters[i], compact ? i : i + 1);
            Grid.SetRow(filters[i], compact ? 1 : 0);
        }

        DateFilter.Width = compact ? 106 : 145;
        AssignmentFilter.Width = compact ? 100 : 150;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePrintAction();

    private void UpdatePrintAction()
    {
        if (PrintCardsButton == null)
            return;
        // Quick rows cannot be printed, so they are not counted. For example, three selected rows
        // with one quick row give "Print 2 cards", and the button is enabled only for 1 to 25
        // printable rows when the view model can print and is not busy.
        int count = JobList.SelectedItems.OfType<JobListRowViewModel>().Count(row => !row.IsQuick);
        PrintCardsButton.Content = count <= 0 ? "Print cards" : $"Print {count} {(count == 1 ? "card" : "cards")}";
        PrintCardsButton.IsEnabled = count is > 0 and <= 25 &&
                                     ViewModel is { CanPrint: true, IsBusy: false };
    }

    private async void OnPrintCards(object sender, RoutedEventArgs e)
    {
        await PrintRowsAsync(JobList.SelectedItems.OfType<JobListRowViewModel>());
    }

    private async Task PrintRowsAsync(IEnumerable<JobListRowViewModel> rows)
    {
        if (ViewModel is not { CanPrint: true, IsBusy: false }
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // Selected ids are matched against ViewModel.Rows, so only rows still in the list are
        // printed, and repeated ids are collapsed by the hash set.
        var selected = rows.Where(row => !row.IsQuick).Select(row => row.Id).ToHashSet();
        var jobs = ViewModel.Rows
            .Where(row => !row.IsQuick && selected.Contains(row.Id))
            .Select(row => row.JobItem.Job)
            .ToArray();
        // The 1–25 limit is checked again here because context-menu commands call this method
        // directly.
        if (jobs.Length is < 1 or > 25)
            return;
        // The card window gets all the job ids together with the first job's organization id.
        await JobCardWindow.Create(jobs[0].OrganizationId, jobs.Select(job => job.JobId))
            .ShowRememberedAsync(owner);
    }

    private void ApplyDateColours()
    {
        JobDateColours.Apply(Resources, ViewModel?.Layout.DateColours, ActualThemeVariant);
    }

    private Task RefreshDateCuesAsync()
        => ViewModel?.RefreshCalendarAsync(DateTimeOffset.UtcNow) ?? Task.CompletedTask;

    private void OnJobKeyDown(object sender, KeyEventArgs e)
    {
        // F2 edits the selected row, but only when the key comes from the grid itself or from
        // inside a grid row, so F2 in the search box or filters is not taken over.
        if (e.Key != Key.F2 || ViewModel?.SelectedRow is not { } row) return;
        if (e.Source is not Control source ||
            source != JobList && source.FindAncestorOfType<DataGridRow>() == null) return;
        e.Handled = true;
        // The edit task is started and not awaited.
        ViewModel.RunRowActionAsync(row, JobRowAction.Edit);
    }

    private ContextMenu CreateHeaderMenu()
    {
        if (ViewModel is not { } model)
            return null;
        // The visible-columns callback reads Layout each time the menu asks, so it reflects the
        // latest layout.
        return GridContextMenus.Columns(
            ColumnLabel,
            () => model.Layout.VisibleColumns,
            model.SetColumnVisible,
            model.ResetLayoutCommand,
            model.ResetColumnWidthsCommand);
    }

    private ContextMenu CreateRowMenu(JobListRowViewModel row)
    {
        if (ViewModel is not { } model)
            return null;
        var menu = new ContextMenu();
        var selected = JobList.SelectedItems.OfType<JobListRowViewModel>().ToArray();
        // With several rows selected, only bulk actions are offered. Each one shows how many rows
        // it applies to: with 5 selected and 3 closable, the item reads "Close 3 of 5 jobs".
        if (selected.Length > 1)
        {
            void Add(JobRowAction action, string verb, string suffix = "")
            {
                int count = selected.Count(item => model.CanRunRowAction(item, action));
                if (count == 0) return;
                string qualifier = count == selected.Length ? $"{count}" : $"{count} of {selected.Length}";
                menu.Items.Add(new MenuItem
                {
                    Header = $"{verb} {qualifier} jobs{suffix}",
                    Command = new AsyncRelayCommand(() => model.ChangeSelectedStatusAsync(selected, action))
                });
            }

            Add(JobRowAction.Close, "Close", "");
            Add(JobRowAction.Reopen, "Reopen", "");
            Add(JobRowAction.ReturnForReview, "Return", " for review");
            // The printable count is fixed when the menu is built; the item is disabled above 25
            // rows or while the view model is busy.
            int printCount = selected.Count(item => !item.IsQuick);
            if (printCount > 0 && model.CanPrint)
            {
                if (menu.Items.Count > 0)
                    menu.Items.Add(new Separator());
                menu.Items.Add(new MenuItem
                {
                    Header = $"Print {printCount} job {(printCount == 1 ? "card" : "cards")}",
                    Command = new AsyncRelayCommand(() => PrintRowsAsync(selected),
                        () => printCount <= 25 && !model.IsBusy)
                });
            }

            // Gives the user a disabled item instead of an empty menu when no action fits the
            // selection.
            if (menu.Items.Count == 0)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = "No shared actions",
                    IsEnabled = false
                });
            }
            return menu;
        }

        // Single-row commands check CanRunRowAction each time they run, and only Open is allowed
        // while offline.
        void AddAction(string label, JobRowAction action)
        {
            var item = new MenuItem
            {
                Header = label,
                Command = new AsyncRelayCommand(() => model.RunRowActionAsync(row, action),
                    () => model.CanRunRowAction(row, action))
            };
            ConnectionGuard.SetAllowOffline(item, action == JobRowAction.Open);
            menu.Items.Add(item);
        }

        AddAction("Open", JobRowAction.Open);
        // For rows that are not archived, the status decides the extra action: quick rows get
        // Create job, open jobs get Mark completed, closed jobs get Return for review, and any
        // other status gets both Close job and Reopen.
        if (!row.IsArchived)
        {
            AddAction("Edit", JobRowAction.Edit);
            if (row.IsQuick)
                AddAction("Create job", JobRowAction.Convert);
            else if (row.JobItem.Job.Status == JobStatus.Open)
                AddAction("Mark completed", JobRowAction.Complete);
            else if (row.JobItem.Job.Status == JobStatus.Closed)
                AddAction("Return for review", JobRowAction.ReturnForReview);
            else
            {
                AddAction("Close job", JobRowAction.Close);
                AddAction("Reopen", JobRowAction.Reopen);
            }
        }

        // Email and card printing are offered only for full jobs, because quick rows have no job
        // details.
        if (!row.IsQuick)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(EmailShortcut.MenuItem(
                this,
                row.JobItem.Job.Details.Contact.Email,
                () => model.CanRunRowAction(row, JobRowAction.Open)));
            menu.Items.Add(new MenuItem
            {
                Header = "Print job card",
                Command = new AsyncRelayCommand(() => PrintRowsAsync([row]),
                    () => model.CanPrint && !model.IsBusy)
            });
        }
        menu.Items.Add(new Separator());
        // Archive or Restore is always the last item, chosen by the row's archived state.
        AddAction(row.IsArchived ? "Restore" : "Archive",
            row.IsArchived ? JobRowAction.Restore : JobRowAction.Archive);
        return menu;
    }
}

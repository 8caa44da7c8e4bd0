/*
 * Loads pages of customers for the organization selected when the view model is built, through
 * ICustomersClientService, and keeps search, archive filter, paging, selection and busy state
 * bindable. Typing queues a debounced load, while archive choices, paging commands, refresh and
 * sort changes call LoadAsync directly. Each load captures a generation counter and the session's
 * organization, and drops its result if either has moved on or viewing is no longer allowed. Sort,
 * column order, visibility and widths live in a lazily created SavedListPreferences, and
 * InitializeAsync loads those before the first page so the request carries the saved sort.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Filters;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Customers;
using JobTracker.Shared.Preferences;

namespace JobTracker.Client.Core.ViewModels.Customers;

/// <summary>
/// Server-backed list or picker state for one organization.
/// Invalidates asynchronous work whenever filters or pages change.
/// </summary>
public sealed partial class CustomerSearchViewModel : ObservableObject
{
	private readonly ICustomersClientService _customers;
	private readonly OrganizationSessionStore _session;
	private readonly Guid? _relatedTo;
	/// <summary>
	/// Generation counter bumped by every load, queued search, permission loss and preferences
	/// load; a load applies results, errors and the busy reset only while its captured value still
	/// matches.
	/// </summary>
	private int _request;
	private readonly Guid _organizationId;
	private int _page;
	private CheckedSelection<bool>? _archives;

	public CustomerSearchViewModel(ICustomersClientService customers, OrganizationSessionStore session, Guid? relatedTo = null)
	{
		_customers = customers;
		_session = session;
		_relatedTo = relatedTo;
		// Fixed for the view model's lifetime (Guid.Empty if nothing is selected); CanView
		// compares it with the session's current selection, so switching organizations makes this
		// list unviewable.
		_organizationId = _session.Selected?.OrganizationId ?? Guid.Empty;
		_page = 1;
		Items = new(customer => customer.CustomerId);
		_search = string.Empty;
		_errorMessage = string.Empty;
	}

	public Guid OrganizationId => _organizationId;
	public bool Incoming { get; init; }
	/// <summary>
	/// Created on first access; a change of archive selection cancels any pending debounced search
	/// and reloads page 1.
	/// </summary>
	public CheckedSelection<bool> ArchiveChoices => _archives ??= DirectorySelections.Archive(() =>
	{
		SearchChangedCommand.Cancel();
		RefreshAsync();
	});
	/// <summary>
	/// Driven by StatusFilter: 2 checks both choices, 1 selects only true (archived), and 0 or any
	/// other number selects only false.
	/// </summary>
	public void ShowArchiveFilter(int value)
	{
		if (value == 2)
		{
			ArchiveChoices.SelectAll(true);
			return;
		}

		ArchiveChoices.Select(value == 1);
	}
	public bool IncludeArchived { get; init; }
	public WorkspaceRows<CustomerDto, Guid> Items { get; }

	[ObservableProperty] private string _search;
	[ObservableProperty] private int _statusFilter;
	[ObservableProperty] private bool _isBusy;
	[ObservableProperty] private bool _hasMore;
	[ObservableProperty] private string _errorMessage;
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasSelection))]
	private CustomerDto? _selected;

	partial void OnSearchChanged(string value) => QueueSearch();

	partial void OnStatusFilterChanged(int value) => ShowArchiveFilter(value);

	/// <summary>
	/// EmptyMessage and both paging states depend on IsBusy, so they are re-raised and the paging
	/// commands re-query CanExecute.
	/// </summary>
	partial void OnIsBusyChanged(bool value)
	{
		OnPropertyChanged(nameof(EmptyMessage));
		OnPropertyChanged(nameof(CanPrevious));
		OnPropertyChanged(nameof(CanNext));
		PreviousCommand.NotifyCanExecuteChanged();
		NextCommand.NotifyCanExecuteChanged();
	}

	public bool HasSelection => Selected is not null;
	public bool HasItems => Items.Count > 0;
	/// <summary>
	/// A missing permission snapshot counts as no permission.
	/// </summary>
	public bool CanView => _session.Selected?.OrganizationId == OrganizationId &&
		(_session.Selected.PermissionSnapshot?.Can("customers.view") ?? false);
	public bool CanPrevious => !IsBusy && _page > 1;
	public bool CanNext     => !IsBusy && HasMore;
	public string PageDisplay  => $"Page {_page}";
	public string EmptyMessage => IsBusy ? "Loading customers…" : "No customers found.";

	/// <summary>
	/// Bumping _request here makes any in-flight load discard its response before the new debounced
	/// run starts.
	/// </summary>
	private void QueueSearch()
	{
		SearchChangedCommand.Cancel();
		_request++;
		_ = SearchChangedCommand.ExecuteAsync(null);
	}

	/// <summary>
	/// Concurrent executions let a new run start while the cancelled one unwinds; the 300 ms delay
	/// debounces typing, and cancellation during the delay or load is swallowed.
	/// </summary>
	[RelayCommand(AllowConcurrentExecutions = true)]
	private async Task SearchChangedAsync(CancellationToken ct)
	{
		try { await Task.Delay(300, ct); await LoadAsync(1, ct); }
		catch (OperationCanceledException) { }
	}

	[RelayCommand]
	public Task RefreshAsync() => LoadAsync(1);

	public Task RefreshCurrentPageAsync() => LoadAsync(_page);

	[RelayCommand(CanExecute = nameof(CanPrevious))]
	private Task PreviousAsync() => LoadAsync(_page - 1);

	[RelayCommand(CanExecute = nameof(CanNext))]
	private Task NextAsync() => LoadAsync(_page + 1);

	private async Task LoadAsync(int page, CancellationToken ct = default)
	{
		int request;
		OrganizationDto? organization;
		// Generation and organization are captured before any await so the stale-response check
		// can compare them afterwards.
		request = ++_request;
		organization = _session.Selected;
		if (!CanView)
		{
			RefreshState();
			return;
		}

		IsBusy = true;
		ErrorMessage = string.Empty;

		try
		{
			// With IncludeArchived false and no archive choice checked nothing can match, so the
			// list is emptied locally without a server call.
			if (!IncludeArchived && ArchiveChoices.Count == 0)
			{
				Items.Clear();
				Selected = null;
				_page = 1;
				HasMore = false;
				return;
			}

			// Archived is null (no filter) when IncludeArchived is set or both choices are
			// checked; with only the false choice checked it is false.
			var response = await _customers.GetPageAsync(new GetCustomersRequest
			{
				OrganizationId = _organizationId,
				Search         = Search ?? string.Empty,
				PageNumber     = page,
				RelatedToCustomerId = _relatedTo,
				Incoming = Incoming,
				Archived = IncludeArchived || ArchiveChoices.AllChecked ? null : ArchiveChoices.Contains(true),
				SortBy = Layout.SortBy,
				SortDescending = Layout.SortDescending
			}, ct);

			// A newer load, an organization switch or lost permission discards the response
			// without touching items, selection or paging.
			if (request != _request || !ReferenceEquals(organization, _session.Selected) || !CanView) return;
			if (!response.Success || response.Data is null)
			{
				ErrorMessage = response.ErrorMessage ?? "Customers could not be loaded.";
				return;
			}

			// A page emptied since it was last shown steps back, e.g. page 3 with zero items
			// reloads page 2; the inner call bumps _request, so this call's finally leaves IsBusy
			// to it.
			if (page > 1 && response.Data.Items.Count == 0)
			{
				await LoadAsync(page - 1, ct);
				return;
			}

			// Selection is kept by id; if that customer is not on the new page, Selected becomes
			// null.
			var selectedId = Selected?.CustomerId;
			Items.Refresh(response.Data.Items, (page, Search, ArchiveChoices.Key,
				Layout.SortBy, Layout.SortDescending));
			Selected = Items.FirstOrDefault(item => item.CustomerId == selectedId);
			// The page number comes from the response rather than the requested value.
			_page    = response.Data.PageNumber;
			HasMore  = response.Data.HasMore;
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
		catch
		{
			if (request == _request) ErrorMessage = "Customers could not be loaded. Check the connection and retry.";
		}
		finally
		{
			if (request == _request) { IsBusy = false; RefreshState(); }
		}
	}

	/// <summary>
	/// When viewing is not allowed, pending work is invalidated and the list cleared; derived
	/// properties and command states are re-raised in every case.
	/// </summary>
	public void RefreshState()
	{
		if (!CanView)
		{
			_request++;
			SearchChangedCommand.Cancel();
			Items.Clear();
			Selected = null;
			IsBusy = false;
		}
		OnPropertyChanged(nameof(CanView));
		OnPropertyChanged(nameof(HasItems));
		OnPropertyChanged(nameof(CanPrevious));
		OnPropertyChanged(nameof(CanNext));
		OnPropertyChanged(nameof(PageDisplay));
		OnPropertyChanged(nameof(EmptyMessage));
		PreviousCommand.NotifyCanExecuteChanged();
		NextCommand.NotifyCanExecuteChanged();
	}

	private SavedListPreferences<CustomerListPreferencesDto>? _preferences;
	/// <summary>
	/// Built on first access with loader, saver, validator, organization source and RefreshAsync as
	/// callbacks.
	/// </summary>
	private SavedListPreferences<CustomerListPreferencesDto> Preferences
	{
		get
		{
			if (_preferences is not null) return _preferences;
			_preferences = new(
				() => _customers.GetListPreferencesAsync(new GetCustomerListPreferencesRequest
				{
					OrganizationId = OrganizationId
				}),
				(value, expected) => _customers.SaveListPreferencesAsync(new SaveCustomerListPreferencesAction
				{
					OrganizationId = OrganizationId,
					Preferences = value,
					ExpectedPreferences = expected
				}),
				value => value.IsValid(), () => _session.Selected, RefreshAsync);
			_preferences.Changed += loaded =>
			{
				// A completed load bumps _request so an in-flight page fetched with the old sort
				// is discarded.
				if (loaded) _request++;
				OnPropertyChanged(nameof(Layout));
				OnPropertyChanged(nameof(LayoutError));
				OnPropertyChanged(nameof(HasLayoutError));
			};
			return _preferences;
		}
	}

	public CustomerListPreferencesDto Layout => Preferences.Value;
	public string? LayoutError => Preferences.Error;
	public bool HasLayoutError => !string.IsNullOrEmpty(LayoutError);
	public IAsyncRelayCommand SyncLayoutCommand => Preferences.SaveCommand;
	public IAsyncRelayCommand RetryLayoutCommand => Preferences.RetryCommand;

	public async Task InitializeAsync()
	{
		await Preferences.LoadAsync();
		await RefreshAsync();
	}

	public Task RefreshPreferencesAsync() => Preferences.InvalidateAsync();

	/// <summary>
	/// Clicking the current sort column flips its direction; a different column starts ascending,
	/// e.g. Name ascending → Name descending → Name ascending.
	/// </summary>
	public void SortBy(CustomerListColumn column)
	{
		if (!CanView || !Enum.IsDefined(column)) return;
		Preferences.Change(Layout with
		{
			SortBy = column,
			SortDescending = Layout.SortBy == column && !Layout.SortDescending
		});
		RefreshCommand.Execute(null);
	}

	public void SetColumnOrder(System.Collections.Generic.IEnumerable<CustomerListColumn> columns)
	{
		var order = columns.ToArray();
		var proposed = Layout with { ColumnOrder = order };
		// Invalid or unchanged orders are not written to preferences.
		if (CanView && proposed.IsValid() && !Layout.ColumnOrder.SequenceEqual(order))
		{
			Preferences.Change(proposed);
		}
	}

	/// <summary>Shows or hides one column; hiding the last visible column is ignored.</summary>
	public void SetColumnVisible(CustomerListColumn column, bool visible)
	{
		// Append plus Distinct makes showing an already visible column a no-op.
		var shown = visible ? Layout.VisibleColumns.Append(column).Distinct().ToArray() : Layout.VisibleColumns.Where(item => item != column).ToArray();
		var proposed = Layout with { VisibleColumns = shown };
		if (CanView && shown.Length > 0 && proposed.IsValid() && !Layout.VisibleColumns.SequenceEqual(shown))
			Preferences.Change(proposed);
	}

	[RelayCommand]
	private void ResetLayout()
	{
		if (!CanView) return;
		// Defaults may change the sort, so the list reloads.
		Preferences.Change(new CustomerListPreferencesDto());
		RefreshCommand.Execute(null);
	}

	public void SetColumnWidths(System.Collections.Generic.IReadOnlyDictionary<CustomerListColumn, double> widths)
	{
		// Skips when every supplied width already equals its stored value after rounding to one
		// decimal, e.g. 120.04 against a stored 120.0.
		if (!CanView || !ListColumnWidths.IsValid(widths)
			|| widths.All(pair => Layout.ColumnWidths.TryGetValue(pair.Key, out var width)
				&& width == Math.Round(pair.Value, 1)))
		{
			return;
		}
		Preferences.Change(Layout with { ColumnWidths = ListColumnWidths.Merge(Layout.ColumnWidths, widths) });
	}

	[RelayCommand]
	private void ResetColumnWidths()
	{
		// Only writes when custom widths exist.
		if (CanView && Layout.ColumnWidths.Count > 0)
			Preferences.Change(Layout with { ColumnWidths = new() });
	}
}

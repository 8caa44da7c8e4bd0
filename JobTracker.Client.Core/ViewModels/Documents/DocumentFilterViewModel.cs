/*
 * Base for document lists filtered by search text and a status checklist; derived classes supply
 * the status labels, the page read and what ResetFilter clears. A search edit restarts a debounced
 * search command. A checklist change or RefreshAsync reads at once, and RefreshAsync first cancels
 * any pending search. StatusFilter 0 means all statuses, and n selects checklist entry n-1 because
 * the first label is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using JobTracker.Client.Core.ViewModels.Filters;

namespace JobTracker.Client.Core.ViewModels.Documents;

/// <summary>
/// Common server-backed document filtering behavior. The refresh command owns full
/// reads; the search command owns only the explicit search group.
/// </summary>
public abstract partial class DocumentFilterViewModel : ObservableObject
{
    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    private int _statusFilter;

    private CheckedSelection<int>? _statuses;

    public abstract IReadOnlyList<string> StatusOptions { get; }

    /// <summary>
    /// Built on first use from StatusOptions minus its first label, so ["All", "Open", "Closed"]
    /// gives entry 0 Open and entry 1 Closed.
    /// </summary>
    public CheckedSelection<int> Statuses => _statuses ??= new(
        StatusOptions.Skip(1).Select((label, index) => (index, label)), StatusChanged);

    private void StatusChanged()
    {
        ResetFilter();
        _ = RefreshAsync();
    }

    public void ShowStatus(int status)
    {
        // Setting StatusFilter already selects through OnStatusFilterChanged. The explicit
        // selection below covers a StatusFilter that already held this value, where that handler
        // does not run.
        Search = string.Empty;
        StatusFilter = status;
        if (status == 0)
            Statuses.SelectAll(true);
        else
            Statuses.Select([status - 1]);
    }

    protected abstract void ResetFilter();
    protected abstract Task ReadPageAsync(CancellationToken cancellationToken);

    // A new keystroke supersedes an old search request without interrupting
    // RefreshAsync, which cancels this command and then reads.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SearchChangedAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A 300 ms debounce. Only cancellations of this command's own token are swallowed,
            // whether they come from a newer keystroke or from RefreshAsync.
            await Task.Delay(300, cancellationToken);
            await ReadPageAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    [RelayCommand]
    public Task RefreshAsync()
    {
        SearchChangedCommand.Cancel();
        // Reads with no token, so a later keystroke's cancellation cannot stop it.
        return ReadPageAsync(CancellationToken.None);
    }

    partial void OnSearchChanged(string value)
    {
        ResetFilter();
        SearchChangedCommand.Cancel();
        _ = SearchChangedCommand.ExecuteAsync(null);
    }

    partial void OnStatusFilterChanged(int value)
    {
        if (value == 0)
            Statuses.SelectAll(true);
        else
            Statuses.Select([value - 1]);
    }
}

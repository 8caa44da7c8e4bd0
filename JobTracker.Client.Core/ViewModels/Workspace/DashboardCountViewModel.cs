/*
 * Holds one dashboard tile: a fixed title, a nullable count and a callback to run when the tile is
 * opened. Setting Count refreshes the formatted text, the attention flag and whether the open
 * command can run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JobTracker.Client.Core.ViewModels.Workspace;

public partial class DashboardCountViewModel(string title, Action open, bool highlight = false) : ObservableObject
{
    private readonly Action _open = open;
    private readonly bool _highlight = highlight;

    public string Title { get; } = title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountDisplay))]
    [NotifyPropertyChangedFor(nameof(NeedsAttention))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    private long? _count;

    /// <summary>
    /// Only highlighted tiles with a positive count need attention. A null or zero count never
    /// does, and a null count also shows "-" and disables opening.
    /// </summary>
    public bool NeedsAttention => _highlight && Count is > 0;
    public string CountDisplay => Count?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "-";

    private bool CanOpen => Count != null;

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private void Open() => _open();
}

public sealed record DirectoryCountsSection(string Title, IReadOnlyList<DashboardCountViewModel> Tiles);

using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JobTracker.Client.Core.ViewModels.Jobs;

/// <summary>
/// The supply lines of one accepted quote version, shown as a collapsible group with a check box
/// that ticks or clears every selectable line.
/// </summary>
public sealed partial class JobSupplyGroupViewModel : ObservableObject
{
    public JobSupplyGroupViewModel(JobStockUsageViewModel[] items)
    {
        Items = items;
        Key = items.Length == 0 ? default : (items[0].Requirement.QuoteId, items[0].Requirement.AcceptedVersion);
        foreach (var item in items) item.PropertyChanged += OnItemChanged;
    }

    public IReadOnlyList<JobStockUsageViewModel> Items { get; }
    public (Guid QuoteId, int AcceptedVersion) Key { get; }
    [ObservableProperty] private bool _isExpanded = true;
    public string Label => Items.Count == 0 ? string.Empty
        : $"{Items[0].Requirement.QuoteReference} · version {Key.AcceptedVersion}";

    /// <summary>True when every selectable line is ticked, false when none is, null when mixed.</summary>
    public bool? Selected
    {
        get
        {
            var selectable = Items.Where(item => item.CanSelect).ToArray();
            if (selectable.Length == 0 || selectable.All(item => !item.IsSelected)) return false;
            return selectable.All(item => item.IsSelected) ? true : null;
        }
        set
        {
            // A click on a mixed group ticks everything.
            var ticked = value != false;
            foreach (var item in Items.Where(item => item.CanSelect)) item.IsSelected = ticked;
            OnPropertyChanged();
        }
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(JobStockUsageViewModel.IsSelected) or nameof(JobStockUsageViewModel.CanSelect))
            OnPropertyChanged(nameof(Selected));
    }
}

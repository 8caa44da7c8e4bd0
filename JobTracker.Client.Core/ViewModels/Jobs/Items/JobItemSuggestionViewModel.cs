/*
 * Presents a suggested item name as a toggle over the shared item list. Selection is not stored
 * here; it is read from whether the list holds a row with this name, and toggling adds or removes
 * that row.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JobTracker.Client.Core.ViewModels.Jobs.Items
{
    public sealed class JobItemSuggestionViewModel : ObservableObject
    {
        private readonly JobItemListViewModel _list;

        public JobItemSuggestionViewModel(string name, JobItemListViewModel list)
        {
            _list = list;
            Name = name;
        }

        public string Name { get; }

        public bool IsSelected
        {
            get => _list.Find(Name) is not null;

            set
            {
                // Selecting a name already present adds nothing, so no duplicate row appears.
                // Refresh runs afterwards even if TryAdd refused.
                if (value && !IsSelected)
                    _list.TryAdd(Name);
                else if (!value && _list.Find(Name) is { } row)
                    _list.Remove(row);

                Refresh();
            }
        }
        /// <summary>
        /// With an existing row, toggling off means removing it, so that row's remove permission
        /// applies; otherwise the list's CanAdd decides.
        /// </summary>
        public bool CanSelect => _list.Find(Name) is { } row
                    ? _list.CanRemoveRow(row)
                    : _list.CanAdd;

        public void Refresh()
        {
            OnPropertyChanged(nameof(IsSelected));
            OnPropertyChanged(nameof(CanSelect));
        }
    }
}

/*
 * Wraps one job item as an editable row whose edit and remove permissions, and removal itself, are
 * decided by the owning JobItemListViewModel. Name edits report back to that list, and
 * RefreshAccess lets the list push permission changes out to the bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Shared.DTOs.Jobs;
namespace JobTracker.Client.Core.ViewModels.Jobs.Items
{
    public sealed partial class JobItemRowViewModel : ObservableObject
    {
        private readonly JobItemListViewModel _list;

        public JobItemRowViewModel(JobItemDto item, JobItemListViewModel list)
        {
            _list = list;
            ItemId = item.ItemId;
            _name = item.Name;
        }

        public Guid ItemId { get; }
        [ObservableProperty]
        private string _name;
        public bool CanEdit => _list.CanEditRow(this);
        public bool CanRemove => _list.CanRemoveRow(this);

        [RelayCommand(CanExecute = nameof(CanRemove))]
        private void Remove() => _list.Remove(this);
        public void RefreshAccess()
        {
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanRemove));
            // Bound buttons re-query CanRemove only when CanExecuteChanged fires, so the property
            // notifications alone would not enable or disable the remove command.
            RemoveCommand.NotifyCanExecuteChanged();
        }

        partial void OnNameChanged(string value) => _list.Changed();
    }
}

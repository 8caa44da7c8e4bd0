/*
 * Holds one item's return state for a job, a flag for whether it is accounted for plus display
 * text derived from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JobTracker.Client.Core.ViewModels.Jobs.Items
{
    public sealed partial class JobReturnItemViewModel : ObservableObject
    {
        private readonly Action? _changed;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(StateDisplay))]
        private bool _isAccountedFor;

        public Guid ItemId { get; }
        public string Name { get; }
        public string StateDisplay =>
            IsAccountedFor
                ? "Returned / accounted for"
                : "Outstanding";

        public JobReturnItemViewModel(Guid itemId, string name, bool isAccountedFor, Action? changed = null)
        {
            ItemId = itemId;
            Name = name;
            // Setting the field instead of the property skips OnIsAccountedForChanged, so building
            // the row never invokes the callback.
            _isAccountedFor = isAccountedFor;
            _changed = changed;
        }

        /// <summary>
        /// Only later changes through IsAccountedFor reach the optional callback; when it is null,
        /// nothing beyond property notifications happens.
        /// </summary>
        partial void OnIsAccountedForChanged(bool value) => _changed?.Invoke();
    }
}

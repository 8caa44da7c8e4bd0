namespace JobTracker.Client.Core.ViewModels.Jobs.Items;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Limits;

/// <summary>
/// The editor of a job's item rows: inline add, per-row edit and remove gated
/// by access (loaded rows by the edit/remove rights, rows added here by the add
/// right), and the item build for the Create/Save command.
/// </summary>
public sealed partial class JobItemListViewModel : ObservableObject
{
    /// <summary>
    /// Ids of rows that came from Load; rows absent here were added in this session and are gated
    /// by the add right instead of edit/remove.
    /// </summary>
    private readonly HashSet<Guid> _savedIds = new HashSet<Guid>();
    private readonly Func<bool> canAdd;
    private readonly Func<bool> canEdit;
    private readonly Func<bool> canRemove;
    private readonly Action changed;

    public ObservableCollection<JobItemRowViewModel> Rows { get; } = [];

    [ObservableProperty]
    private string _newItemName = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public JobItemListViewModel(
        Func<bool> canAdd,
        Func<bool> canEdit,
        Func<bool> canRemove,
        Action changed)
    {
        this.canAdd = canAdd;
        this.canEdit = canEdit;
        this.canRemove = canRemove;
        this.changed = changed;
    }

    /// <summary>Whether adding is allowed (under the 100-row cap).</summary>
    public bool CanAdd => this.canAdd() && this.Rows.Count < JobLimits.Items;

    public bool HasNoItems => this.Rows.Count == 0;

    /// <summary>Whether the inline entry has an item to keep (blank ignores).</summary>
    public bool HasPendingItem => !string.IsNullOrWhiteSpace(this.NewItemName);

    /// <summary>The rows as typed.</summary>
    public IReadOnlyList<JobItemDto> BuildItems() =>
        this.Rows.Count == 0 ? [] : this.Rows.Select(
            row => new JobItemDto { ItemId = row.ItemId, Name = row.Name ?? string.Empty }).ToArray();

    /// <summary>Replaces rows with a loaded or saved set.</summary>
    public void Load(IReadOnlyList<JobItemDto> items)
    {
        this.Rows.Clear();
        // Cleared with the rows so a previous set's ids cannot grant edit/remove rights to rows of
        // the new set.
        this._savedIds.Clear();
        foreach (var item in items)
        {
            this._savedIds.Add(item.ItemId);
            this.Rows.Add(new JobItemRowViewModel(item, this));
        }

        // Clears the pending entry and any error so a freshly loaded set does not look dirty.
        this.NewItemName = this.ErrorMessage = string.Empty;
        this.RefreshAccess();
    }

    /// <summary>
    /// A loaded row needs the edit right; a row added in this session only needs the add right,
    /// since it is not saved yet.
    /// </summary>
    public bool CanEditRow(JobItemRowViewModel row) => this._savedIds.Contains(row.ItemId) ? this.canEdit() : this.canAdd();

    public bool CanRemoveRow(JobItemRowViewModel row) => this._savedIds.Contains(row.ItemId) ? this.canRemove() : this.canAdd();

    /// <summary>The first row with this name (trimmed, ordinal-ignore-case).</summary>
    public JobItemRowViewModel? Find(string name) => this.Rows.FirstOrDefault(
        row => string.Equals(row.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds the inline entry when it has an item; true when it was added or
    /// nothing is pending. When adding is not allowed, an explanation is shown.
    /// </summary>
    public bool TryCommitPending()
    {
        // A blank or whitespace entry counts as success, so saving proceeds with nothing to add.
        if (!this.HasPendingItem)
        {
            return true;
        }

        if (!this.TryAdd(this.NewItemName))
        {
            // The message is only shown when the failure is due to access or the cap; other TryAdd
            // failures leave ErrorMessage as is.
            if (!this.CanAdd)
            {
                this.ErrorMessage = "This item cannot be added. Check your access and the item limit, or clear the entry.";
            }

            return false;
        }

        this.NewItemName = string.Empty;
        return true;
    }

    /// <summary>Adds a new row under a fresh id; false when adding is not allowed or the name is blank.</summary>
    public bool TryAdd(string name)
    {
        if (!this.CanAdd || string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        this.Rows.Add(new JobItemRowViewModel(new JobItemDto { ItemId = Guid.NewGuid(), Name = name.Trim() }, this));
        this.ErrorMessage = string.Empty;
        this.Changed();
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add() => this.TryCommitPending();

    public void Remove(JobItemRowViewModel row)
    {
        // A denied removal or a row not in the list is a silent no-op, so the change callback does
        // not fire.
        if (!this.CanRemoveRow(row) || !this.Rows.Remove(row))
        {
            return;
        }

        this.ErrorMessage = string.Empty;
        this.Changed();
    }

    public void Changed()
    {
        this.RefreshAccess();
        this.changed();
    }

    public void RefreshAccess()
    {
        this.OnPropertyChanged(nameof(this.CanAdd));
        this.OnPropertyChanged(nameof(this.HasNoItems));
        this.AddCommand.NotifyCanExecuteChanged();
        foreach (var row in this.Rows)
        {
            row.RefreshAccess();
        }
    }

    /// <summary>
    /// Typing in the inline entry reports a change so the owner can reflect the pending item, even
    /// before it is committed.
    /// </summary>
    partial void OnNewItemNameChanged(string value) => this.changed();
}

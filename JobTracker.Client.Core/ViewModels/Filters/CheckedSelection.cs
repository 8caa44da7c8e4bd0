/*
 * Keeps an ordered, de-duplicated option list and a set of selected values, and tracks whether
 * "all" was chosen so that options added later count as selected. In that all state FilterValues
 * is null, meaning no filter; otherwise it lists the selected values in option order. Each
 * selection change raises Updated and then the owner's callback. ReplaceOptions raises Updated,
 * and calls the owner only when removed options shrink an explicit selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

namespace JobTracker.Client.Core.ViewModels.Filters;

/// <summary>
/// One menu owned by its filter. Its labels and selected identities move
/// together, and label-only corrections leave selections untouched.
/// </summary>
public sealed class CheckedSelection<T> : ICheckedSelection
{
    private (T Value, string Label)[] _options;
    private HashSet<T> _selected;
    /// <summary>
    /// True in the all state: ReplaceOptions then selects every new option, and FilterValues
    /// returns null.
    /// </summary>
    private bool _selectNewOptions;
    private readonly Action _changed;

    public event Action? Updated;

    public IReadOnlyList<string> Labels { get; private set; }

    public IReadOnlyList<T> Values =>
        _options.Where(option => _selected.Contains(option.Value))
            .Select(option => option.Value)
            .ToArray();

    public int Count => _selected.Count;

    /// <summary>
    /// With no options, this falls back to the flag, so an empty menu that was all-selected still
    /// reports all checked.
    /// </summary>
    public bool AllChecked =>
        _options.Length == 0
            ? _selectNewOptions
            : Count == _options.Length;

    public T[]? FilterValues =>
        _selectNewOptions ? null : Values.ToArray();

    /// <summary>
    /// One digit per option in order, so three options with the middle one unchecked give "1,0,1".
    /// </summary>
    public string Key =>
        string.Join(",", _options.Select((_, index) => IsChecked(index) ? "1" : "0"));

    public CheckedSelection(
        IEnumerable<(T Value, string Label)> options,
        Action changed,
        IEnumerable<T>? selected = null)
    {
        // When values repeat, the first label is kept.
        _options = options.DistinctBy(option => option.Value).ToArray();
        Labels = _options.Select(option => option.Label).ToArray();

        // Given values that are not options are dropped, and a null selection selects everything.
        _selected = selected?.Intersect(_options.Select(option => option.Value)).ToHashSet()
            ?? _options.Select(option => option.Value).ToHashSet();
        _selectNewOptions = selected is null || AllChecked;
        _changed = changed;
    }

    public bool Contains(T value) => _selected.Contains(value);

    public bool IsChecked(int index) => _selected.Contains(_options[index].Value);

    public void Toggle(int index)
    {
        var value = _options[index].Value;
        if (!_selected.Remove(value))
            _selected.Add(value);

        // Checking the last unchecked option returns to the all state, and unchecking any option
        // leaves it.
        _selectNewOptions = AllChecked;
        Changed();
    }

    public void SelectAll(bool selected = true)
    {
        SetSelection(selected
            ? _options.Select(option => option.Value).ToHashSet()
            : new HashSet<T>(), selected);
    }

    public void Select(T value) => Select([value]);

    public void Select(IEnumerable<T> values)
    {
        var selected = values.Intersect(_options.Select(option => option.Value)).ToHashSet();
        // Choosing every option by hand also enters the all state, but an empty option list never
        // does.
        SetSelection(selected, _options.Length > 0 && selected.Count == _options.Length);
    }

    private void SetSelection(HashSet<T> next, bool selectNewOptions)
    {
        // Neither callback runs when both the set and the state are unchanged.
        if (_selectNewOptions == selectNewOptions && _selected.SetEquals(next))
            return;

        _selectNewOptions = selectNewOptions;
        _selected = next;
        Changed();
    }

    /// <summary>
    /// Accepts a background refresh while preserving the selection state.
    /// The change callback runs only when removed options narrow the selection.
    /// </summary>
    public void ReplaceOptions(IEnumerable<(T Value, string Label)> options)
    {
        var next = options.DistinctBy(option => option.Value).ToArray();
        // Compares value and label pairs in order, so a reorder or relabel also counts as a
        // change.
        if (next.SequenceEqual(_options))
            return;

        _options = next;
        Labels = next.Select(option => option.Label).ToArray();
        var valid = next.Select(option => option.Value).ToHashSet();

        // Only an explicit selection is pruned; in the all state the selection becomes every new
        // value. For example, explicit {A, B} with new options [A, C] leaves {A} and calls the
        // owner.
        var refined = !_selectNewOptions && _selected.RemoveWhere(value => !valid.Contains(value)) > 0;
        if (_selectNewOptions)
            _selected = valid;

        Updated?.Invoke();
        if (refined)
            _changed();
    }

    private void Changed()
    {
        Updated?.Invoke();
        _changed();
    }
}

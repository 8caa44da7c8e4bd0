using System;
using System.Collections.Generic;

namespace JobTracker.Client.Core.ViewModels.Filters;

/// <summary>
/// The checklist state a multi-choice filter stands over.
/// </summary>
public interface ICheckedSelection
{
    /// <summary>The choice labels, in display order.</summary>
    IReadOnlyList<string> Labels { get; }

    /// <summary>Whether the choice at <paramref name="index"/> is currently checked.</summary>
    bool IsChecked(int index);

    /// <summary>True when every choice is checked.</summary>
    bool AllChecked { get; }

    /// <summary>How many choices are currently checked.</summary>
    int Count { get; }

    /// <summary>Toggles the choice at <paramref name="index"/>.</summary>
    void Toggle(int index);

    /// <summary>Selects or deselects every choice.</summary>
    void SelectAll(bool selected);

    /// <summary>Raised after the checked-set changes.</summary>
    event Action? Updated;
}

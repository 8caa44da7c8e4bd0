namespace JobTracker.Client.Avalonia.Navigation;

/// <summary>
/// Maintains browser-style history while ensuring that each journal entry is
/// present at most once across both history stacks.
/// </summary>
/// <typeparam name="TEntry">The navigation entry type.</typeparam>
/// <typeparam name="TKey">The identity used to remove duplicates.</typeparam>
internal sealed class NavigationJournal<TEntry, TKey>
    where TEntry : class
{
    const int DefaultMaximumEntries = 32;
    readonly Func<TEntry, TKey> _keySelector;
    readonly IEqualityComparer<TKey> _keyComparer;
    readonly int _maximumEntries;
    readonly List<TEntry> _backEntries = [];
    readonly List<TEntry> _forwardEntries = [];

    /// <summary>
    /// Creates a bounded journal keyed by each entry's navigation identity.
    /// </summary>
    public NavigationJournal(
        Func<TEntry, TKey> keySelector,
        int maximumEntries = DefaultMaximumEntries,
        IEqualityComparer<TKey>? keyComparer = null)
    {
        // A bound of zero or less would empty every stack on each push, so it is rejected.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumEntries);

        _keySelector = keySelector;
        _maximumEntries = maximumEntries;
        _keyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
    }

    /// <summary>
    /// The committed page entry; it is absent until the first navigation or reset.
    /// </summary>
    public TEntry? Current { get; private set; }

    /// <summary>
    /// Indicates whether the back stack has at least one entry.
    /// </summary>
    public bool CanGoBack => _backEntries.Count > 0;

    /// <summary>
    /// Indicates whether the forward stack has at least one entry.
    /// </summary>
    public bool CanGoForward => _forwardEntries.Count > 0;

    /// <summary>
    /// Records committed navigation to a different entry and clears forward.
    /// </summary>
    /// <param name="entry">The committed page entry.</param>
    /// <returns>False when the entry has the same identity as Current.</returns>
    public bool Navigate(TEntry entry)
    {
        var key = _keySelector(entry);

        // Re-navigating to the current identity is a no-op and keeps forward history intact.
        if (Current is not null && KeysMatch(Current, key))
        {
            return false;
        }

        // Dropping the new entry's identity from back keeps each identity in at most one place
        // across Current and both stacks.
        RemoveByKey(_backEntries, key);

        if (Current is not null)
        {
            // Current goes to the top of back after the removal, so the newest occurrence of any
            // identity is the one kept.
            PushUnique(_backEntries, Current);
        }

        // A new navigation always discards forward history, as in a browser.
        _forwardEntries.Clear();
        Current = entry;

        return true;
    }

    /// <summary>
    /// Resets both histories to a new baseline entry.
    /// </summary>
    /// <param name="entry">The new baseline page entry.</param>
    public void Reset(TEntry entry)
    {
        _backEntries.Clear();
        _forwardEntries.Clear();
        Current = entry;
    }

    /// <summary>
    /// Moves to the previous entry and stores Current in forward.
    /// </summary>
    /// <param name="entry">The entry after going back.</param>
    /// <returns>False when there is no previous entry.</returns>
    public bool TryGoBack(out TEntry entry)
    {
        if (_backEntries.Count == 0)
        {
            // The out value is null on failure; callers check the result before using it.
            entry = default!;
            return false;
        }

        if (Current is not null)
        {
            // Current is stored in forward before popping back, so going back then forward returns
            // to the same entry.
            PushUnique(_forwardEntries, Current);
        }

        entry = Pop(_backEntries);
        Current = entry;
        return true;
    }

    /// <summary>
    /// Moves to the next entry and stores Current in back.
    /// </summary>
    /// <param name="entry">The entry after going forward.</param>
    /// <returns>False when there is no next entry.</returns>
    public bool TryGoForward(out TEntry entry)
    {
        if (_forwardEntries.Count == 0)
        {
            entry = default!;
            return false;
        }

        if (Current is not null)
        {
            PushUnique(_backEntries, Current);
        }

        entry = Pop(_forwardEntries);
        Current = entry;
        return true;
    }

    /// <summary>
    /// Clears all forward history without changing Current or back history.
    /// </summary>
    public void ClearForward()
    {
        _forwardEntries.Clear();
    }

    /// <summary>
    /// Moves an entry to the top of a stack, removing duplicates and keeping
    /// only the newest bounded entries.
    /// </summary>
    void PushUnique(List<TEntry> entries, TEntry entry)
    {
        RemoveByKey(entries, _keySelector(entry));
        entries.Add(entry);

        // When over the bound, the oldest entries at the start of the list are trimmed; the newest
        // sit at the end and are popped first.
        if (entries.Count > _maximumEntries)
        {
            entries.RemoveRange(0, entries.Count - _maximumEntries);
        }
    }

    /// <summary>
    /// Removes every entry matching the supplied identity.
    /// </summary>
    void RemoveByKey(List<TEntry> entries, TKey key)
    {
        entries.RemoveAll(candidate => KeysMatch(candidate, key));
    }

    /// <summary>
    /// Compares a stored entry with a supplied identity.
    /// </summary>
    bool KeysMatch(TEntry entry, TKey key)
    {
        return _keyComparer.Equals(_keySelector(entry), key);
    }

    /// <summary>
    /// Removes and returns the newest entry in a stack.
    /// </summary>
    static TEntry Pop(List<TEntry> entries)
    {
        var lastIndex = entries.Count - 1;
        var entry = entries[lastIndex];
        entries.RemoveAt(lastIndex);
        return entry;
    }
}

using System.Collections.ObjectModel;

namespace JobTracker.Client.Core.State;

/// <summary>A row source that can list and replace itself, presently, and lead its bound list.</summary>
/// <typeparam name="T">A row with its own copy, so edits to a replacement never touch loaded rows.</typeparam>
/// <typeparam name="TKey">A stable identity; reordering keeps each row's presentation state.</typeparam>
/// <remarks>
/// Reconciled in place, never reset: list proxies, selection, and grid item containers survive.
/// A key missing but for an inserted predecessor is recognized to lead without rebuilding.
/// </remarks>
public sealed partial class WorkspaceRows<T, TKey> : ObservableCollection<T>, IWorkspaceRows
{
    private Func<T, TKey> Key;
    object? _scope;
    readonly Func<T, T, bool> _sameContents;

    /// <summary>Without sameContents, a row with the same key is kept while it equals the fresh one.</summary>
    public WorkspaceRows(Func<T, TKey> key, Func<T, T, bool>? sameContents = null)
        => (Key, _sameContents) = (key, sameContents ?? EqualityComparer<T>.Default.Equals);

    /// <summary>Raised before this collection's items reconcile, for the presentation to quiet updates.</summary>
    public event Action? RefreshStarting;

    /// <summary>Raised after the reconciliation, also when it faulted; guards need no literal <c>finally</c>.</summary>
    public event Action? RefreshCompleted;

    /// <summary>
    /// The row must be a T; any other type throws on the cast.
    /// </summary>
    object? IWorkspaceRows.KeyOf(object row) => Key((T)row);

    /// <summary>Creates a collection that keeps a loaded row whenever its key is unchanged.</summary>
    public static WorkspaceRows<T, TKey> ForHistory(Func<T, TKey> key)
        => new(key, static (_, _) => true);

    /// <summary>Reconciles to a fresh list of rows; one scope's rows replace any other's outright.</summary>
    /// <param name="rows">Fresh rows; each copy's edits never touch a loaded one's.</param>
    /// <param name="scope">A token whose inequality to the last scope replaces instead.</param>
    public void Refresh(IEnumerable<T> rows, object? scope = null)
    {
        var next = rows.ToArray();
        // A different scope clears and refills without reconciling, and without the refresh
        // events.
        if (!Equals(_scope, scope))
        {
            if (Count > 0)
                Clear();
            _scope = scope;
            foreach (var row in next)
                Add(row);
            return;
        }

        RefreshStarting?.Invoke();
        try
        {
            Reconcile(next);
        }
        finally
        {
            RefreshCompleted?.Invoke();
        }
    }

    private void Reconcile(T[] next)
    {
        // Remove rows whose key `next` no longer holds.
        var keep = next.Select(Key).ToHashSet();
        // Walks backward so removals do not shift indices still to be visited.
        for (var i = Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(Key(this[i])))
                RemoveAt(i);
        }

        for (var i = 0; i < next.Length; i++)
        {
            var row = next[i];
            var k = Key(row);
            if (i < Count && EqualityComparer<TKey>.Default.Equals(Key(this[i]), k))
            {
                // Same position and key: swap the item only when its values changed.
                if (!_sameContents(this[i], row))
                {
                    // Inserting before removing keeps the slot occupied, so the row at i is never
                    // briefly missing.
                    Insert(i, row);
                    RemoveAt(i + 1);
                }
                continue;
            }
            
            // This key leads a newer row; drop its stale position before inserting.
            var old = i + 1;
            // Searches only past i, since positions before i already hold rows placed by this
            // pass.
            while (old < Count && !EqualityComparer<TKey>.Default.Equals(Key(this[old]), k))
                old++;
            // When the key is not found, the row is new and is only inserted.
            if (old < Count)
                RemoveAt(old);
            Insert(i, row);
        }
    }
}

/*
 * Tests several list-state helpers: WorkspaceRows reconciling refreshed rows by key,
 * CheckedSelection reporting changes, SavedListPreferences reloading when its scope moves during a
 * call, and JobDateTimeText's schedule text. Each test builds its object directly from small
 * records and lambdas. Counters incremented by callbacks show how often changes or reads were
 * reported.
 */
using System.Collections.Specialized;
using System.Globalization;
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Filters;
using static Core.Tests.Server;

namespace Core.Tests;

public sealed class ListStateTests
{
    /// <summary>
    /// Record equality lets Assert.Equal compare rows by value, while Assert.Same checks whether an
    /// instance was kept.
    /// </summary>
    private sealed record Row(int Id, string Name);

    /// <summary>
    /// Version records which read produced a value.
    /// </summary>
    private sealed class Layout
    {
        public int Version { get; init; }
    }

    [Fact]
    public void WorkspaceRows_reconcile_in_place_keeping_unchanged_rows_and_replace_on_a_new_scope()
    {
        // Rows are matched by their Id.
        var rows = new WorkspaceRows<Row, int>(row => row.Id);
        var (starting, completed) = (0, 0);
        rows.RefreshStarting += () => starting++;
        rows.RefreshCompleted += () => completed++;
        rows.Refresh([new(1, "a"), new(2, "b"), new(3, "c")]);
        var first = rows[0];
        var actions = new List<NotifyCollectionChangedAction>();
        rows.CollectionChanged += (_, e) => actions.Add(e.Action);

        // Rows 3 and 1 are unchanged but reordered, 4 is new and 2 has a new name. The list is
        // patched without a Reset, and row 1 keeps its instance.
        rows.Refresh([new(3, "c"), new(1, "a"), new(4, "d"), new(2, "B")]);
        Assert.Equal([new(3, "c"), new(1, "a"), new(4, "d"), new(2, "B")], rows);
        Assert.Same(first, rows[1]);
        Assert.DoesNotContain(NotifyCollectionChangedAction.Reset, actions);
        // Each refresh raised RefreshStarting and RefreshCompleted once, so two refreshes give two
        // of each.
        Assert.Equal((2, 2), (starting, completed));

        // A new scope replaces the contents outright and does not raise RefreshStarting.
        rows.Refresh([new(9, "x")], scope: "other organization");
        Assert.Equal([new(9, "x")], rows);
        Assert.Equal(2, starting);

        // ForHistory keeps a loaded row even when the same key arrives with new content, as row 1
        // shows.
        var history = WorkspaceRows<Row, int>.ForHistory(row => row.Id);
        history.Refresh([new(1, "a")]);
        var loaded = history[0];
        history.Refresh([new(1, "edited"), new(2, "b")]);
        Assert.Same(loaded, history[0]);
        // KeyOf through the non-generic interface returns the row's key, 2 here.
        Assert.Equal(2, ((IWorkspaceRows)history).KeyOf(history[1]));
    }

    [Fact]
    public void CheckedSelection_select_and_select_all_report_a_change_only_when_the_selection_moves()
    {
        var changes = 0;
        // Options are value and label pairs; the callback counts reported changes, and a null
        // FilterValues means no filter applies.
        var selection = new CheckedSelection<string>([("a", "A"), ("b", "B"), ("c", "C")], () => changes++);
        Assert.Null(selection.FilterValues);

        selection.Select("b");
        selection.Select("b");
        Assert.Equal(["b"], selection.FilterValues!);
        // Key gives each option's checked state in order as 0 or 1, so b alone gives 0,1,0; the
        // repeated Select counts no change.
        Assert.Equal(("0,1,0", 1), (selection.Key, changes));

        selection.SelectAll();
        selection.SelectAll();
        Assert.True(selection.AllChecked);
        Assert.Null(selection.FilterValues);
        Assert.Equal(2, changes);
        // "All" also takes in options that arrive later.
        selection.ReplaceOptions([("a", "A"), ("b", "B"), ("c", "C"), ("d", "D")]);
        Assert.True(selection.Contains("d"));
        // Selecting all four in another order matches the all-checked state already held, so no
        // change is counted.
        selection.Select(["d", "c", "b", "a"]);
        Assert.Equal(2, changes);

        // Unchecking everything gives an empty filter that lets nothing through, and counts as the
        // third change.
        selection.SelectAll(false);
        Assert.Equal([], selection.FilterValues!);
        Assert.False(selection.AllChecked);
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task SavedListPreferences_reload_asked_for_while_the_scope_moves_during_a_load_or_a_save_loads_the_new_scope()
    {
        // The organization context is reloaded in the middle of a read and of a save, and the list
        // asks for its preferences again at that moment.
        var scope = new object();
        var reads = 0;
        SavedListPreferences<Layout>? preferences = null;
        // Replaces the scope object and asks the preferences to reload, as a context change would
        // during a running call.
        async Task MoveScope()
        {
            scope = new object();
            await preferences!.InvalidateAsync();
        }
        preferences = new(
            async () =>
            {
                // Only the first read moves the scope, so read 2 gives the value that is kept.
                if (++reads == 1) await MoveScope();
                return Ok(new Layout { Version = reads });
            },
            async (value, _) =>
            {
                await MoveScope();
                return Ok(value);
            },
            _ => true, () => scope, () => Task.CompletedTask);

        await preferences.LoadAsync();
        Assert.True(preferences.IsLoaded);
        // The reload asked for during read 1 produced read 2, and that is the value kept.
        Assert.Equal(2, preferences.Value.Version);

        preferences.Change(new Layout { Version = 10 });
        // Change starts the save command, and awaiting its ExecutionTask waits for the save. The
        // scope moves during the save, so read 3 is loaded and replaces the saved Version 10.
        await preferences.SaveCommand.ExecutionTask!;
        Assert.True(preferences.IsLoaded);
        Assert.Equal(3, preferences.Value.Version);
    }

    [Theory]
    [InlineData(true, true, "Mon 4 Mar 2030, 9:30 AM")]
    [InlineData(true, false, "Mon 4 Mar 2030")]
    [InlineData(false, true, "Not scheduled")]
    public void JobDateTimeText_schedule_shows_date_and_time_only_when_given(bool hasDate, bool hasTime, string expected)
    {
        // Invariant culture fixes the day and month names and the time format; the previous
        // culture is restored in finally so other tests are unaffected.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal(expected, JobDateTimeText.Schedule(hasDate ? new DateOnly(2030, 3, 4) : null,
                hasTime ? new TimeOnly(9, 30) : null));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}

/*
 * Binds a WorkspaceDataGrid to the saved layout preferences of one directory table, using each
 * column's Tag as its DirectoryColumn key. In Configure, user edits (reorder, resize, sort, show
 * or hide, reset) pass through one guard into saved.Change. Each change notification then
 * reapplies order, visibility, widths and sort to the grid. ConfigureWidths is a smaller variant
 * that handles only column widths plus a header menu to reset them. Both rely on Observe, which
 * subscribes the apply callback while the grid is loaded, applies the current value at once, then
 * starts loading the stored preferences.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.State;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.Preferences;

namespace JobTracker.Client.Avalonia.Controls;

internal static class PersonalDirectoryGrid
{
    public static void Configure(
        this WorkspaceDataGrid grid,
        DirectoryGridKind table,
        DirectoryGridSettings settings,
        Action<string> reportError,
        Action<DirectoryColumn?, bool>? sortOnServer = null,
        Func<object?, ContextMenu?>? rowMenu = null)
    {
        grid.Classes.Add("personal-directory");
        SavedListPreferences<DirectoryGridLayoutDto> saved = settings.Get(table);
        // Every column needs a DirectoryColumn in its Tag: a missing Tag makes the cast throw, and
        // two columns with the same key make ToDictionary throw.
        Dictionary<DirectoryColumn, DataGridColumn> columns = grid.Columns.ToDictionary(c => (DirectoryColumn)c.Tag!);
        // Header texts are read once here, so later header changes don't reach the column menus.
        Dictionary<DirectoryColumn, string> labels = columns.ToDictionary(pair => pair.Key, pair => pair.Value.Header!.ToString()!);
        // Edits are silently dropped unless the settings are current, the preferences are loaded
        // and the connection is not read-only; a null Access counts as writable.
        bool CanChange() =>
            settings.IsCurrent && saved.IsLoaded && ConnectionGuard.Access?.IsReadOnly != true;
        void Change(DirectoryGridLayoutDto next)
        {
            if (CanChange()) saved.Change(next);
        }
        void ToggleColumn(DirectoryColumn key, bool visible)
        {
            HashSet<DirectoryColumn> selected = saved.Value.Visible(table).ToHashSet();
            if (visible) selected.Add(key);
            else selected.Remove(key);
            // Hiding the last visible column is ignored, so at least one column always stays
            // visible.
            if (selected.Count > 0)
            {
                // Visible columns are stored in the table's current order, not in click order:
                // with order A,B,C and selection {C,A}, A,C is stored.
                Change(saved.Value with
                {
                    VisibleColumns =
                        saved.Value.Order(table).Where(selected.Contains).ToArray()
                });
            }
        }
        void SortByColumn(DirectoryColumn key)
        {
            DirectoryGridLayoutDto current = saved.Value;
            // Clicking the column already sorted on flips the direction; clicking any other column
            // starts ascending. E.g. Name ascending, click Name gives descending, click again
            // gives ascending.
            Change(current with
            {
                SortBy = key,
                SortDescending = current.SortBy == key && !current.SortDescending
            });
        }
        WorkspaceGridLayout<DirectoryColumn> layout = grid.ConfigureLayout<DirectoryColumn>(
            key => labels[key],
            SortByColumn,
            order => { Change(saved.Value with { ColumnOrder = order.ToArray() }); },
            widths =>
            {
                // Merges the changed widths into the stored ones, so resizing one column doesn't
                // drop the others' widths.
                Change(saved.Value with
                {
                    ColumnWidths = ListColumnWidths.Merge(saved.Value.ColumnWidths, widths)
                });
            },
            () => GridContextMenus.Columns<DirectoryColumn>(key => labels[key],
                () => saved.Value.Visible(table),
                ToggleColumn,
                new RelayCommand(() => Change(new DirectoryGridLayoutDto())),
                new RelayCommand(() => Change(saved.Value with { ColumnWidths = new Dictionary<DirectoryColumn, double>() })),
                DirectoryGridLayoutDto.Columns(table)),
            rowMenu ?? (_ => null),
            CanChange);
        void ApplySort()
        {
            DirectoryColumn? field = saved.Value.SortBy;

            // When a server sort callback is supplied, sorting is handed off entirely and the
            // local collection view is never touched.
            if (sortOnServer is not null)
            {
                sortOnServer(field, saved.Value.SortDescending);
                return;
            }

            IDataGridCollectionView? view = grid.CollectionView;

            if (view is null || !view.CanSort)
            {
                return;
            }

            ListSortDirection direction = saved.Value.SortDescending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            // A column without a SortMemberPath gives a null path, which clears any local sort
            // below.
            string? path = field.HasValue ? columns[field.Value].SortMemberPath : null;
            DataGridSortDescriptionCollection collection = view.SortDescriptions;

            // Leaves the view alone when it already matches: no sort wanted and none present, or
            // exactly one description with the same path and direction. This avoids a needless
            // refresh.
            if ((collection.Count == 0 && path is null) ||
                (collection.Count == 1 &&
                    collection[0].PropertyPath == path && collection[0].Direction == direction))
            {
                return;
            }

            // DeferRefresh batches the clear and the add into a single view refresh.
            using (view.DeferRefresh())
            {
                collection.Clear();

                if (path is not null)
                {
                    collection.Add(DataGridSortDescription.FromPath(path, direction));
                }
            }
        }
        void ApplyPersonal(bool refreshed)
        {
            DirectoryGridLayoutDto current = saved.Value;
            // When unsorted, GetValueOrDefault passes the enum's default value, and the last flag
            // tells the layout whether the sort applies.
            layout.Apply(current.Order(table), current.Visible(table),
                current.ColumnWidths,
                current.SortBy.GetValueOrDefault(), current.SortDescending,
                current.SortBy.HasValue);
            ApplySort();
            // Any error stored on the preferences is reported again after every apply.
            if (saved.Error.Length > 0) reportError(saved.Error);
        }
        grid.PropertyChanged += (_, e) =>
        {
            if (e.Property == DataGrid.ItemsSourceProperty)
            {
                // Posted to the UI dispatcher so the sort is reapplied after the items-source
                // change has finished processing.
                Dispatcher.UIThread.Post(ApplySort);
            }
        };
        grid.Observe(settings, saved, ApplyPersonal);
    }

    public static void ConfigureWidths(
        this WorkspaceDataGrid grid,
        DirectoryGridKind table,
        DirectoryGridSettings settings,
        Action<string> reportError)
    {
        SavedListPreferences<DirectoryGridLayoutDto> saved = settings.Get(table);
        GridColumnWidths<DirectoryColumn> widths = new(grid, changed =>
        {
            // Uses the same guard as Configure's CanChange, so widths are saved only for current,
            // loaded, writable preferences.
            if (!settings.IsCurrent || !saved.IsLoaded ||
                ConnectionGuard.Access?.IsReadOnly == true)
            {
                return;
            }

            saved.Change(saved.Value with
            {
                ColumnWidths = ListColumnWidths.Merge(saved.Value.ColumnWidths, changed)
            });
        });
        RelayCommand reset = new(() =>
        {
            if (!settings.IsCurrent || !saved.IsLoaded ||
                ConnectionGuard.Access?.IsReadOnly == true)
            {
                return;
            }

            // Resets only the widths and keeps order, visibility and sort.
            saved.Change(saved.Value with { ColumnWidths = new Dictionary<DirectoryColumn, double>() });
        });
        grid.ContextRequested += (_, e) =>
        {
            if (!settings.IsCurrent || !saved.IsLoaded ||
                ConnectionGuard.Access?.IsReadOnly == true)
            {
                return;
            }

            Point position;
            // Hit-tests the pointer position when the event carries one, for example with a mouse.
            // Otherwise, as with a keyboard, it falls back to the event source.
            Control? source = e.TryGetPosition(grid, out position)
                ? grid.InputHitTest(position) as Control
                : e.Source as Control;
            DataGridColumnHeader? header = source?.GetSelfAndVisualAncestors()
                .OfType<DataGridColumnHeader>().FirstOrDefault();
            // Only column headers get this menu; context requests elsewhere in the grid pass
            // through unhandled.
            if (header is null) return;
            ContextMenu menu = new()
            {
                Items =
                {
                    new MenuItem { Header = "Reset column widths", Command = reset }
                }
            };
            header.ContextMenu = menu;
            menu.Open(header);
            // Marks the request handled so no other context handling runs for it.
            e.Handled = true;
        };
        grid.Observe(settings, saved, _ =>
        {
            widths.Apply(saved.Value.ColumnWidths);
            if (saved.Error.Length > 0) reportError(saved.Error);
        });
    }

    static void Observe(this WorkspaceDataGrid grid, DirectoryGridSettings settings,
        SavedListPreferences<DirectoryGridLayoutDto> saved, Action<bool> apply)
    {
        async void OnLoaded(object? sender, EventArgs e)
        {
            if (!settings.IsCurrent) return;
            // Removing before adding keeps repeated Loaded events from subscribing apply twice.
            saved.Changed -= apply;
            saved.Changed += apply;
            // Applies the value already held before LoadAsync finishes; the loaded result then
            // arrives through Changed.
            apply(false);
            await saved.LoadAsync();
        }
        grid.Loaded += OnLoaded;
        // A detached grid stops reacting to preference changes until it is loaded again.
        grid.Unloaded += (_, _) => saved.Changed -= apply;
        // A grid already loaded at configuration time won't raise Loaded, so the handler runs
        // immediately.
        if (grid.IsLoaded) OnLoaded(grid, EventArgs.Empty);
    }
}

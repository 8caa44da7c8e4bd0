using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace JobTracker.Client.Avalonia.Controls;

public static class GridContextMenus
{
    /// <summary>
    /// Gives a grid a menu for its headers and one built per row, opened by
    /// pointer or keyboard.
    /// </summary>
    public static void Attach(DataGrid grid, Func<ContextMenu> headers, Func<object, ContextMenu> rows)
    {
        // A pointer request uses the element under the pointer; a keyboard
        // request has no position and uses the event's source.
        grid.ContextRequested += (_, e) =>
        {
            // A pointer request with a position that hits nothing falls through to the no-row case
            // rather than to the selection.
            var point = e.TryGetPosition(grid, out var pointer) ? pointer : (Point?)null;
            var source = point is { } position
                ? grid.InputHitTest(position) as Control
                : e.Source as Control;
            SetMenu(source, point is not null);
            e.Handled = true;
        };

        // The menu key and Shift+F10 open the menu for the focused element.
        grid.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Only the menu key or Shift with F10 alone counts; Ctrl+Shift+F10 is ignored.
            if (e.Key != Key.Apps
                && (e.Key != Key.F10 || e.KeyModifiers != KeyModifiers.Shift))
                return;
            SetMenu(e.Source as Control, false);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // An open menu would otherwise outlive the grid that owns it.
        grid.Unloaded += (_, _) => grid.ContextMenu?.Close();

        void SetMenu(Control? source, bool pointer)
        {
            var visuals = source?.GetSelfAndVisualAncestors().ToArray() ?? [];
            ContextMenu? menu;
            if (visuals.OfType<DataGridColumnHeader>().Any())
                menu = headers();
            else
            {
                // A keyboard request outside a row falls back to the selection.
                var item = visuals.OfType<DataGridRow>().FirstOrDefault()?.DataContext
                    ?? (pointer ? null : grid.SelectedItem);
                if (item is null)
                {
                    // With no header and no row under the request, the grid carries no menu, so
                    // nothing opens.
                    grid.ContextMenu?.Close();
                    grid.ContextMenu = null;
                    return;
                }

                // Right-clicking a row already in a multi-selection keeps that selection, so the
                // menu acts on all of it.
                if (!grid.SelectedItems.Contains(item))
                    grid.SelectedItem = item;
                menu = rows(item);
            }

            // Setting a new ContextMenu does not close the one still open on
            // this grid.
            grid.ContextMenu?.Close();
            grid.ContextMenu = menu;
            menu?.Open(grid);
        }
    }

    /// <summary>
    /// A submenu of checkable columns plus resets for widths and for columns
    /// and sorting. Checking or unchecking applies at once and the submenu
    /// stays open. The last visible column cannot be unchecked.
    /// <paramref name="available"/> narrows the list to what the caller offers.
    /// </summary>
    public static ContextMenu Columns<T>(
        Func<T, string> label, Func<IReadOnlyCollection<T>> visible,
        Action<T, bool> setVisible, ICommand reset, ICommand resetWidths,
        IEnumerable<T>? available = null) where T : struct, Enum
    {
        var choices = new Dictionary<T, MenuItem>();
        var submenu = new MenuItem { Header = "Columns" };
        // Duplicate keys in the available list throw when added to the dictionary.
        foreach (var key in available ?? Enum.GetValues<T>())
        {
            var item = new MenuItem { Header = label(key), ToggleType = MenuItemToggleType.CheckBox, StaysOpenOnClick = true };
            choices.Add(key, item);
            item.Click += (_, _) =>
            {
                setVisible(key, item.IsChecked == true);
                // The state is read back from the caller, so a change the caller refuses is undone
                // in the menu.
                Refresh();
            };
            submenu.Items.Add(item);
        }

        void Refresh()
        {
            var shown = visible();
            foreach (var (key, item) in choices)
            {
                item.IsChecked = shown.Contains(key);
                // Unchecking is disabled only on the single remaining visible column, which keeps
                // at least one shown.
                item.IsEnabled = !item.IsChecked || shown.Count > 1;
            }
        }

        // The check marks start from the visible set at build time; a menu built earlier is not
        // refreshed.
        Refresh();
        return new ContextMenu
        {
            Items =
            {
                submenu,
                new Separator(),
                new MenuItem { Header = "Reset column widths", Command = resetWidths },
                new MenuItem { Header = "Reset columns and sorting", Command = reset },
            },
        };
    }
}

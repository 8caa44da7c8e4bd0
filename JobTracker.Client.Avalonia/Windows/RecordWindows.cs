using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JobTracker.Client.Avalonia.Services.Desktop;

namespace JobTracker.Client.Avalonia.Windows;

// Record editors are tracked by organization, permission and record, so a
// caller asks here first and gets the already-open editor back.
internal static class RecordWindows
{
    /// <summary>
    /// One editor per organization, permission and record; the Closed handler in ShowAsync removes
    /// an entry only while it still maps to the same window.
    /// </summary>
    static readonly Dictionary<(Guid Org, string Perm, Guid Record), DraftDocumentWindow> Open = new();

    // True when any editor of the given organization still holds entered data.
    public static bool HasEntries(Guid? org) => Open.Any(p => p.Key.Org == org && p.Value.HasEntries);

    // True when any editor of the given organization has work in progress.
    public static bool IsWorking(Guid? org) => Open.Any(p => p.Key.Org == org && p.Value.IsWorking);

    // Close every editor belonging to the given organization, without asking.
    public static void CloseFor(Guid? org)
    {
        // The matches are copied first because closing raises Closed, which removes entries from
        // Open while it is being enumerated.
        foreach (var pair in Open.Where(p => p.Key.Org == org).ToArray())
            pair.Value.CloseWithoutPrompt();
    }

    // Closes, without asking, every editor that no longer belongs to the selected
    // organization or whose permission that organization no longer grants.
    public static void RefreshAccess(Core.State.OrganizationSessionStore session)
    {
        foreach (var pair in Open.ToArray())
        {
            // A null selection closes every editor; a missing permission snapshot counts as not
            // granted.
            if (session.Selected?.OrganizationId != pair.Key.Org
                || session.Selected.PermissionSnapshot?.Can(pair.Key.Perm) != true)
                pair.Value.CloseWithoutPrompt();
        }
    }

    /// <summary>
    /// Returns false with a null editor when nothing is registered for the key; otherwise hands
    /// back the window's DataContext even if the window is hidden.
    /// </summary>
    public static bool Activate(Guid org, string permission, Guid id, out object? editor)
    {
        editor = null;
        if (!Open.TryGetValue((org, permission, id), out var window))
            return false;
        editor = window.DataContext;
        if (window.WindowState == global::Avalonia.Controls.WindowState.Minimized)
            window.WindowState = global::Avalonia.Controls.WindowState.Normal;
        if (window.IsVisible)
            window.Activate();
        return true;
    }

    public static async Task ShowAsync(global::Avalonia.Controls.Window origin, Guid org, string permission,
        Guid id, DraftDocumentWindow window)
    {
        var key = (org, permission, id);
        // Add throws on a duplicate key, so callers must try Activate first.
        Open.Add(key, window);
        window.Closed += (_, _) =>
        {
            // Guards against removing a newer editor registered under the same key after this one
            // closed.
            if (Open.TryGetValue(key, out var live) && ReferenceEquals(live, window))
                Open.Remove(key);
        };
        try
        {
            // Stops when preparation declines, when the editor was closed meanwhile, or when the
            // origin is hidden; the finally block then closes the unshown editor.
            if (!await RememberedWindow.PrepareAsync(window, origin) || !Open.ContainsKey(key) || !origin.IsVisible)
                return;

            var anchor = origin;
            // The editor is owned by the topmost window in the chain, so it outlives the child
            // window it was opened from.
            while (anchor.Owner is global::Avalonia.Controls.Window parent)
                anchor = parent;
            if (!ReferenceEquals(origin, anchor) &&
                window.WindowStartupLocation == global::Avalonia.Controls.WindowStartupLocation.CenterOwner)
            {
                // Window sizes are in device-independent units while positions are in pixels, so
                // sizes are scaled, e.g. 800 wide at scale 1.5 becomes 1200 pixels.
                var scale = origin.RenderScaling;
                if (origin.Screens.ScreenFromWindow(origin)?.WorkingArea is { } area)
                {
                    var w = (int)(window.Width * scale);
                    var h = (int)(window.Height * scale);
                    // Centres over the origin and clamps into the working area; when the editor is
                    // wider than the area, the upper bound falls back to the left edge.
                    window.Position = new global::Avalonia.PixelPoint(
                        Math.Clamp(origin.Position.X + (int)(origin.Bounds.Width * scale - w) / 2,
                            area.X, Math.Max(area.X, area.Right - w)),
                        Math.Clamp(origin.Position.Y + (int)(origin.Bounds.Height * scale - h) / 2,
                            area.Y, Math.Max(area.Y, area.Bottom - h)));
                    // Manual keeps Show from re-centring over the anchor instead of the origin.
                    window.WindowStartupLocation = global::Avalonia.Controls.WindowStartupLocation.Manual;
                }
            }
            window.Show(anchor);
        }
        finally
        {
            // An editor that was never shown is closed instead of being left registered.
            if (!window.IsVisible && Open.TryGetValue(key, out var live) && ReferenceEquals(live, window))
                window.CloseWithoutPrompt();
        }
    }
}

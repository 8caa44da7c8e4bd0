using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace JobTracker.Client.Avalonia.Controls;

/// <summary>
/// Shared toolbar row. Its single-line height is tied to the platform's touch
/// target, so it yields to content (and returns) when wrapping is enabled.
/// </summary>
public sealed class SearchFilterBar : Grid
{
    public SearchFilterBar()
    {
        Classes.Add("workspace-toolbar");
        Classes.Add("directory-toolbar");
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        this.Bind(ColumnSpacingProperty, this.GetResourceObservable("AppGap"));
        SetWrapping(false);
    }

    private IDisposable? _toolbarHeight;

    public void SetWrapping(bool wrap)
    {
        if (wrap)
        {
            // Dropping the binding first matters: otherwise the resource would overwrite the NaN
            // height.
            _toolbarHeight?.Dispose();
            _toolbarHeight = null;
            // NaN height means auto, so wrapped content sets the row's height.
            Height = double.NaN;
        }
        else
        {
            // ??= keeps repeated calls from stacking extra bindings.
            _toolbarHeight ??= this.Bind(HeightProperty, this.GetResourceObservable("AppToolbarHeight"));
        }
    }
}

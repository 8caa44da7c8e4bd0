/*
 * Lays out a toolbar as a grid with a star column that fills the spare width and an auto-sized
 * column, taking spacing and height from app resources.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace JobTracker.Client.Avalonia.Controls;

public sealed class WorkspaceToolbar : Grid
{
    public WorkspaceToolbar()
    {
        Classes.Add("workspace-toolbar");
        Classes.Add("directory-toolbar");
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        Bind(ColumnSpacingProperty, this.GetResourceObservable("AppGap"), BindingPriority.LocalValue);
        Bind(HeightProperty, this.GetResourceObservable("AppToolbarHeight"), BindingPriority.LocalValue);
    }
}

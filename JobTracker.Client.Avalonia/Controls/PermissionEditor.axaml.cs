/*
 * A user control that exposes bindable styled properties for stored permission rules, permission
 * entries, a selector string, edit state and allow/deny commands, each wrapped by a plain CLR
 * property. Hosts call ConfigureLayout to give both of its grids the same layout settings. They
 * call RevealStoredRule to select and scroll to a stored rule by its selector. That work is
 * deferred to the UI thread, so it sees Rules and grid visibility as they are when it runs, not
 * when it is called.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Shared.DTOs.Accounts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace JobTracker.Client.Avalonia.Controls;

public sealed partial class PermissionEditor : UserControl
{
    public static readonly StyledProperty<IEnumerable<OrganizationStoredPermissionRuleViewModel>?> RulesProperty =
        AvaloniaProperty.Register<PermissionEditor, IEnumerable<OrganizationStoredPermissionRuleViewModel>?>(nameof(Rules));

    public static readonly StyledProperty<bool> HasRulesProperty =
        AvaloniaProperty.Register<PermissionEditor, bool>(nameof(HasRules));

    /// <summary>
    /// Selector binds two-way by default, so edits made in the control flow back to the bound
    /// source without an explicit binding mode. Its default keeps it non-null.
    /// </summary>
    public static readonly StyledProperty<string> SelectorProperty =
        AvaloniaProperty.Register<PermissionEditor, string>(nameof(Selector), defaultValue: "", defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<ICommand?> AddAllowCommandProperty =
        AvaloniaProperty.Register<PermissionEditor, ICommand?>(nameof(AddAllowCommand));

    public static readonly StyledProperty<ICommand?> AddDenyCommandProperty =
        AvaloniaProperty.Register<PermissionEditor, ICommand?>(nameof(AddDenyCommand));

    /// <summary>
    /// Defaults to true, so editing stays enabled unless a binding or setter turns it off.
    /// </summary>
    public static readonly StyledProperty<bool> CanEditProperty =
        AvaloniaProperty.Register<PermissionEditor, bool>(nameof(CanEdit), defaultValue: true);

    public static readonly StyledProperty<IEnumerable<OrganizationPermissionEntryViewModel>?> PermissionsProperty =
        AvaloniaProperty.Register<PermissionEditor, IEnumerable<OrganizationPermissionEntryViewModel>?>(nameof(Permissions));

    public static readonly StyledProperty<bool> HasPermissionsProperty =
        AvaloniaProperty.Register<PermissionEditor, bool>(nameof(HasPermissions));

    public IEnumerable<OrganizationStoredPermissionRuleViewModel>? Rules
    {
        get => GetValue(RulesProperty);
        set => SetValue(RulesProperty, value);
    }

    public bool HasRules
    {
        get => GetValue(HasRulesProperty);
        set => SetValue(HasRulesProperty, value);
    }

    public string Selector
    {
        get => GetValue(SelectorProperty);
        set => SetValue(SelectorProperty, value);
    }

    public ICommand? AddAllowCommand
    {
        get => GetValue(AddAllowCommandProperty);
        set => SetValue(AddAllowCommandProperty, value);
    }

    public ICommand? AddDenyCommand
    {
        get => GetValue(AddDenyCommandProperty);
        set => SetValue(AddDenyCommandProperty, value);
    }

    public bool CanEdit
    {
        get => GetValue(CanEditProperty);
        set => SetValue(CanEditProperty, value);
    }

    public IEnumerable<OrganizationPermissionEntryViewModel>? Permissions
    {
        get => GetValue(PermissionsProperty);
        set => SetValue(PermissionsProperty, value);
    }

    public bool HasPermissions
    {
        get => GetValue(HasPermissionsProperty);
        set => SetValue(HasPermissionsProperty, value);
    }

    public PermissionEditor()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both grids get the same table kind, layout settings and error callback, so they are
    /// configured through one shared path.
    /// </summary>
    internal void ConfigureLayout(DirectoryGridKind table, DirectoryGridSettings layouts, Action<string> reportError)
    {
        PersonalDirectoryGrid.Configure(RulesGrid, table, layouts, reportError);
        PersonalDirectoryGrid.Configure(StoredRulesGrid, table, layouts, reportError);
    }

    internal void RevealStoredRule(string key)
    {
        // The work is queued on the UI thread instead of running inline, so callers on other
        // threads can use this method.
        Dispatcher.UIThread.Post(() =>
        {
            // A hidden grid makes the call a no-op, and nothing retries it later when the grid
            // becomes visible.
            if(!StoredRulesGrid.IsEffectivelyVisible)
                return;
            // Matching uses ordinal, case-sensitive string equality and takes the first hit, so
            // duplicate selectors resolve to the earliest rule. A null Rules or no match ends the
            // call silently.
            if(Rules?.FirstOrDefault(rule => rule.Selector == key) is not { } match)
                return;
            StoredRulesGrid.SelectedItem = match;
            // Passing null for the column scrolls only the row into view.
            StoredRulesGrid.ScrollIntoView(match, null);
        });
    }
}

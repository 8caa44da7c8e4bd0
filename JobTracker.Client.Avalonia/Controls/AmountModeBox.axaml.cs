/*
 * A user control that offers a left/right mode choice beside a hosted input and exposes that
 * choice through the two-way IsLeftSelected property. Clicking a side's button sets the property
 * directly. A tunnelling text-input handler also lets a single character typed into a TextBox
 * switch the mode when it matches that side's shortcuts or label, and that character is then
 * swallowed. The label, hint, shortcut, visibility and width properties carry no logic here beyond
 * being read by the shortcut check.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

using System;

namespace JobTracker.Client.Avalonia.Controls;

public partial class AmountModeBox : UserControl
{
    public static readonly StyledProperty<Control?> InputProperty =
        AvaloniaProperty.Register<AmountModeBox, Control?>(nameof(Input));

    public static readonly StyledProperty<string> LeftLabelProperty =
        AvaloniaProperty.Register<AmountModeBox, string>(nameof(LeftLabel), string.Empty);

    public static readonly StyledProperty<string> RightLabelProperty =
        AvaloniaProperty.Register<AmountModeBox, string>(nameof(RightLabel), string.Empty);

    public static readonly StyledProperty<string> LeftHintProperty =
        AvaloniaProperty.Register<AmountModeBox, string>(nameof(LeftHint), string.Empty);

    public static readonly StyledProperty<string> RightHintProperty =
        AvaloniaProperty.Register<AmountModeBox, string>(nameof(RightHint), string.Empty);

    public static readonly StyledProperty<string> LeftShortcutsProperty =
        AvaloniaProperty.Register<AmountModeBox, string>(nameof(LeftShortcuts), string.Empty);

    public static readonly StyledProperty<string> RightShortcutsProperty =
        AvaloniaProperty.Register<AmountModeBox, string>(nameof(RightShortcuts), string.Empty);

    public static readonly StyledProperty<bool> ShowButtonsProperty =
        AvaloniaProperty.Register<AmountModeBox, bool>(nameof(ShowButtons), defaultValue: true);

    public static readonly StyledProperty<double> ButtonWidthProperty =
        AvaloniaProperty.Register<AmountModeBox, double>(nameof(ButtonWidth), defaultValue: 24d);

    /// <summary>
    /// Binds two-way by default, so a plain binding writes the user's choice back to its source.
    /// The default false means the right side starts selected.
    /// </summary>
    public static readonly StyledProperty<bool> IsLeftSelectedProperty =
        AvaloniaProperty.Register<AmountModeBox, bool>(nameof(IsLeftSelected), defaultBindingMode: BindingMode.TwoWay);

    public Control? Input
    {
        get => GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    public string LeftLabel
    {
        get => GetValue(LeftLabelProperty);
        set => SetValue(LeftLabelProperty, value);
    }

    public string RightLabel
    {
        get => GetValue(RightLabelProperty);
        set => SetValue(RightLabelProperty, value);
    }

    public string LeftHint
    {
        get => GetValue(LeftHintProperty);
        set => SetValue(LeftHintProperty, value);
    }

    public string RightHint
    {
        get => GetValue(RightHintProperty);
        set => SetValue(RightHintProperty, value);
    }

    public string LeftShortcuts
    {
        get => GetValue(LeftShortcutsProperty);
        set => SetValue(LeftShortcutsProperty, value);
    }

    public string RightShortcuts
    {
        get => GetValue(RightShortcutsProperty);
        set => SetValue(RightShortcutsProperty, value);
    }

    public bool ShowButtons
    {
        get => GetValue(ShowButtonsProperty);
        set => SetValue(ShowButtonsProperty, value);
    }

    public double ButtonWidth
    {
        get => GetValue(ButtonWidthProperty);
        set => SetValue(ButtonWidthProperty, value);
    }

    public bool IsLeftSelected
    {
        get => GetValue(IsLeftSelectedProperty);
        set => SetValue(IsLeftSelectedProperty, value);
    }

    public AmountModeBox()
    {
        InitializeComponent();
        // Tunnel routing lets this control see typed text before the TextBox inside it inserts the
        // character. Marking the event handled then keeps a shortcut key out of the text.
        AddHandler(InputElement.TextInputEvent, OnShortcut, RoutingStrategies.Tunnel);
    }

    private void OnLeftClick(object? sender, RoutedEventArgs e)
    {
        // SetCurrentValue changes the value without replacing a binding on the property, so the
        // two-way binding keeps working after a click.
        SetCurrentValue(IsLeftSelectedProperty, true);
    }

    private void OnRightClick(object? sender, RoutedEventArgs e)
    {
        SetCurrentValue(IsLeftSelectedProperty, false);
    }

    private void OnShortcut(object? sender, TextInputEventArgs e)
    {
        // Hidden buttons turn shortcuts off. Only a single character typed into a TextBox counts,
        // so pasted text such as "12" passes through untouched.
        if (!ShowButtons || e.Source is not TextBox || e.Text is not { Length: 1 } key)
            return;

        // Left is tested first, so a key listed for both sides selects left.
        if (Matches(LeftShortcuts, LeftLabel, key))
            SetCurrentValue(IsLeftSelectedProperty, true);
        else if (Matches(RightShortcuts, RightLabel, key))
            SetCurrentValue(IsLeftSelectedProperty, false);
        else
            return;

        // The key is consumed only when it switched the mode, so every other character reaches the
        // TextBox.
        e.Handled = true;
    }

    private static bool Matches(string shortcuts, string label, string key)
    {
        // The match ignores case: with shortcuts "kp" the key "K" matches. With label "%" the key
        // "%" matches even when no shortcuts are set.
        return shortcuts.Contains(key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(label, key, StringComparison.OrdinalIgnoreCase);
    }
}

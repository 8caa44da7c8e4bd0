/*
 * A templated row control that shows identity text, initials or an image, and an optional action.
 * All of these are styled properties for its template to bind. Each time the template is applied,
 * it removes click handlers from the previous template's buttons. It then looks up the parts named
 * PART_PrimaryButton and PART_ActionButton and re-raises their clicks as PrimaryClick and
 * ActionClick, with the row as sender. Either part may be missing from a template, and its event
 * then never fires.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace JobTracker.Client.Avalonia.Controls;

public sealed class RailIdentityRow : TemplatedControl
{
    public static readonly StyledProperty<string> PrimaryTextProperty =
        AvaloniaProperty.Register<RailIdentityRow, string>(nameof(PrimaryText));

    public static readonly StyledProperty<string> SecondaryTextProperty =
        AvaloniaProperty.Register<RailIdentityRow, string>(nameof(SecondaryText));

    public static readonly StyledProperty<string> InitialsProperty =
        AvaloniaProperty.Register<RailIdentityRow, string>(nameof(Initials));

    public static readonly StyledProperty<IImage?> ImageSourceProperty =
        AvaloniaProperty.Register<RailIdentityRow, IImage?>(nameof(ImageSource));

    public static readonly StyledProperty<object?> ActionContentProperty =
        AvaloniaProperty.Register<RailIdentityRow, object?>(nameof(ActionContent));

    /// <summary>
    /// Defaults to true, so the action part shows unless a style or binding turns it off.
    /// </summary>
    public static readonly StyledProperty<bool> IsActionVisibleProperty =
        AvaloniaProperty.Register<RailIdentityRow, bool>(nameof(IsActionVisible), true);

    public static readonly StyledProperty<FlyoutBase?> PrimaryFlyoutProperty =
        AvaloniaProperty.Register<RailIdentityRow, FlyoutBase?>(nameof(PrimaryFlyout));

    public static readonly StyledProperty<FlyoutBase?> ActionFlyoutProperty =
        AvaloniaProperty.Register<RailIdentityRow, FlyoutBase?>(nameof(ActionFlyout));

    public static readonly StyledProperty<string?> PrimaryAutomationNameProperty =
        AvaloniaProperty.Register<RailIdentityRow, string?>(nameof(PrimaryAutomationName));

    public static readonly StyledProperty<string?> ActionAutomationNameProperty =
        AvaloniaProperty.Register<RailIdentityRow, string?>(nameof(ActionAutomationName));

    public static readonly StyledProperty<object?> ActionToolTipProperty =
        AvaloniaProperty.Register<RailIdentityRow, object?>(nameof(ActionToolTip));

    /// <summary>
    /// Held only so that click handlers can be detached when the template changes.
    /// </summary>
    private Button? _primaryButton;
    private Button? _actionButton;

    public string PrimaryText
    {
        get => GetValue(PrimaryTextProperty);
        set => SetValue(PrimaryTextProperty, value);
    }

    public string SecondaryText
    {
        get => GetValue(SecondaryTextProperty);
        set => SetValue(SecondaryTextProperty, value);
    }

    public string Initials
    {
        get => GetValue(InitialsProperty);
        set => SetValue(InitialsProperty, value);
    }

    public IImage? ImageSource
    {
        get => GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public object? ActionContent
    {
        get => GetValue(ActionContentProperty);
        set => SetValue(ActionContentProperty, value);
    }

    public bool IsActionVisible
    {
        get => GetValue(IsActionVisibleProperty);
        set => SetValue(IsActionVisibleProperty, value);
    }

    public FlyoutBase? PrimaryFlyout
    {
        get => GetValue(PrimaryFlyoutProperty);
        set => SetValue(PrimaryFlyoutProperty, value);
    }

    public FlyoutBase? ActionFlyout
    {
        get => GetValue(ActionFlyoutProperty);
        set => SetValue(ActionFlyoutProperty, value);
    }

    public string? PrimaryAutomationName
    {
        get => GetValue(PrimaryAutomationNameProperty);
        set => SetValue(PrimaryAutomationNameProperty, value);
    }

    public string? ActionAutomationName
    {
        get => GetValue(ActionAutomationNameProperty);
        set => SetValue(ActionAutomationNameProperty, value);
    }

    public object? ActionToolTip
    {
        get => GetValue(ActionToolTipProperty);
        set => SetValue(ActionToolTipProperty, value);
    }

    /// <summary>
    /// Raised with the row, not the inner button, as sender; the button's original RoutedEventArgs
    /// are passed through unchanged.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? PrimaryClick;
    public event EventHandler<RoutedEventArgs>? ActionClick;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Detaching first matters when the control is re-templated. Without it, the old buttons
        // would keep handlers pointing at this row and could still raise its events.
        DetachTemplateParts();
        base.OnApplyTemplate(e);
        _primaryButton = e.NameScope.Find<Button>("PART_PrimaryButton");
        _actionButton = e.NameScope.Find<Button>("PART_ActionButton");
        if (_primaryButton is not null)
        {
            _primaryButton.Click += OnPrimaryClicked;
        }

        if (_actionButton is not null)
        {
            _actionButton.Click += OnActionClicked;
        }
    }

    private void OnPrimaryClicked(object? sender, RoutedEventArgs e)
    {
        PrimaryClick?.Invoke(this, e);
    }

    private void OnActionClicked(object? sender, RoutedEventArgs e)
    {
        ActionClick?.Invoke(this, e);
    }

    private void DetachTemplateParts()
    {
        if (_primaryButton is not null)
        {
            _primaryButton.Click -= OnPrimaryClicked;
        }

        if (_actionButton is not null)
        {
            _actionButton.Click -= OnActionClicked;
        }

        // Cleared so a later template lacking these parts leaves no stale button references
        // behind.
        _primaryButton = null;
        _actionButton = null;
    }
}

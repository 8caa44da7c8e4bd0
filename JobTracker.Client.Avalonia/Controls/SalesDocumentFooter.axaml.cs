/*
 * Footer control that holds caller-supplied action controls, re-raises its reload handler's routed
 * event as Reload, and closes the window hosting it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace JobTracker.Client.Avalonia.Controls;

public partial class SalesDocumentFooter : UserControl
{
    public static readonly StyledProperty<Control?> ActionsProperty =
        AvaloniaProperty.Register<SalesDocumentFooter, Control?>(nameof(Actions));

    public SalesDocumentFooter()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Backed by ActionsProperty, so the value can be set from styles or bindings as well as code.
    /// </summary>
    public Control? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    public event EventHandler<RoutedEventArgs>? Reload;

    private void OnReload(object? sender, RoutedEventArgs args)
    {
        // The sender becomes this footer, not the inner control that raised the event.
        Reload?.Invoke(this, args);
    }

    /// <summary>
    /// Does nothing when the top level is not a Window.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs args)
    {
        (TopLevel.GetTopLevel(this) as Window)?.Close();
    }
}

/*
 * Provides two slots, link actions and document actions, that callers fill with any control
 * through styled properties, which can be set or bound from markup. The constructor only loads the
 * control's markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Controls;

public partial class DocumentListToolbar : UserControl
{
    /// <summary>
    /// Registered with no default, so the slot stays null until a caller supplies a control.
    /// </summary>
    public static readonly StyledProperty<Control?> LinkActionsProperty =
        AvaloniaProperty.Register<DocumentListToolbar, Control?>(nameof(LinkActions));
    public Control? LinkActions { get => GetValue(LinkActionsProperty); set => SetValue(LinkActionsProperty, value); }

    public static readonly StyledProperty<Control?> DocumentActionsProperty =
        AvaloniaProperty.Register<DocumentListToolbar, Control?>(nameof(DocumentActions));
    public Control? DocumentActions { get => GetValue(DocumentActionsProperty); set => SetValue(DocumentActionsProperty, value); }

    public DocumentListToolbar() => InitializeComponent();
}

/*
 * A reusable Avalonia dashboard panel that exposes a title, a sequence of count rows, an optional
 * actions control and an optional body control as styled properties, so markup can style, bind and
 * set them. Each CLR property only forwards to GetValue or SetValue on its registered styled
 * property.
 */
using Avalonia;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Metadata;
using JobTracker.Client.Core.ViewModels.Workspace;

namespace JobTracker.Client.Avalonia.Views.Dashboard;

public partial class DashboardSection : UserControl
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<DashboardSection, string>(nameof(Title), string.Empty);
    /// <summary>
    /// No default is given, so Rows starts as null.
    /// </summary>
    public static readonly StyledProperty<IEnumerable<DashboardCountViewModel>?> RowsProperty =
        AvaloniaProperty.Register<DashboardSection, IEnumerable<DashboardCountViewModel>?>(nameof(Rows));
    public static readonly StyledProperty<Control?> ActionsProperty =
        AvaloniaProperty.Register<DashboardSection, Control?>(nameof(Actions));
    public static readonly StyledProperty<Control?> BodyProperty =
        AvaloniaProperty.Register<DashboardSection, Control?>(nameof(Body));

    public DashboardSection()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public IEnumerable<DashboardCountViewModel>? Rows
    {
        get => GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public Control? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    /// <summary>
    /// [Content] lets a child element written directly inside the control's XAML tag be assigned to
    /// Body.
    /// </summary>
    [Content]
    public Control? Body
    {
        get => GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }
}

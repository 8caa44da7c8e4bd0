using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace JobTracker.Client.Avalonia.Controls;

/// <summary>
/// The centred card of the sign-in, registration and organisation screens: an eyebrow, a title and
/// a subtitle above the screen's form.
/// </summary>
public sealed class AuthSurface : UserControl
{
    public static readonly StyledProperty<string?> EyebrowProperty =
        AvaloniaProperty.Register<AuthSurface, string?>(nameof(Eyebrow));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<AuthSurface, string?>(nameof(Title));

    public static readonly StyledProperty<string?> SubtitleProperty =
        AvaloniaProperty.Register<AuthSurface, string?>(nameof(Subtitle));

    public static readonly StyledProperty<object?> FormContentProperty =
        AvaloniaProperty.Register<AuthSurface, object?>(nameof(FormContent));

    public AuthSurface()
    {
        var eyebrow = new TextBlock { Classes = { "eyebrow" } };
        eyebrow.Bind(TextBlock.TextProperty, this.GetObservable(EyebrowProperty));
        var title = new TextBlock { Classes = { "page-title" }, TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, this.GetObservable(TitleProperty));
        var subtitle = new TextBlock { Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap };
        subtitle.Bind(TextBlock.TextProperty, this.GetObservable(SubtitleProperty));
        subtitle.Bind(TextBlock.FontSizeProperty, subtitle.GetResourceObservable("AppFontBody"));
        var form = new ContentControl { Margin = new Thickness(0, 14, 0, 0) };
        form.Bind(ContentProperty, this.GetObservable(FormContentProperty));

        var card = new Border
        {
            Classes = { "panel" },
            Padding = new Thickness(36, 32),
            MaxWidth = 460,
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Spacing = 8, Children = { eyebrow, title, subtitle, form } }
        };
        Content = new ScrollViewer { Content = card };
    }

    public string? Eyebrow
    {
        get => GetValue(EyebrowProperty);
        set => SetValue(EyebrowProperty, value);
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public object? FormContent
    {
        get => GetValue(FormContentProperty);
        set => SetValue(FormContentProperty, value);
    }
}

/*
 * A templated control that holds initials text and an image as styled properties for its template
 * to draw; both wrappers go through GetValue and SetValue, so styles and bindings can set them.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace JobTracker.Client.Avalonia.Controls;

// An image with initials, drawn by its template.
public sealed class IdentityImage : TemplatedControl
{
    public static readonly StyledProperty<string?> InitialsProperty =
        AvaloniaProperty.Register<IdentityImage, string?>(nameof(Initials));

    /// <summary>
    /// Neither registration gives a default, so both properties start as null.
    /// </summary>
    public static readonly StyledProperty<IImage?> ImageSourceProperty =
        AvaloniaProperty.Register<IdentityImage, IImage?>(nameof(ImageSource));

    public string? Initials
    {
        get => GetValue(InitialsProperty);
        set => SetValue(InitialsProperty, value);
    }

    public IImage? ImageSource
    {
        get => GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }
}

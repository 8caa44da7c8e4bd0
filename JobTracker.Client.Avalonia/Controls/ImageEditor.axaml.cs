/*
 * Shows an image area with title, description and initials, exposing its look and state as styled
 * properties. Button clicks become ChooseRequested or RemoveRequested only when CanEdit, IsBusy
 * and, for removal, HasImage allow it. The click handlers only raise events, so choosing or
 * clearing an image and updating ImageSource, HasImage and IsBusy rests with whoever handles them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace JobTracker.Client.Avalonia.Controls;

public sealed partial class ImageEditor : UserControl
{
    public static readonly StyledProperty<string?> InitialsProperty = AvaloniaProperty.Register<ImageEditor, string?>(nameof(Initials));

    public static readonly StyledProperty<IImage?> ImageSourceProperty = AvaloniaProperty.Register<ImageEditor, IImage?>(nameof(ImageSource));

    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<ImageEditor, string>(nameof(Title), "Profile image");

    public static readonly StyledProperty<string?> DescriptionProperty = AvaloniaProperty.Register<ImageEditor, string?>(nameof(Description), "JPEG, PNG, or WebP · maximum 12 MB");

    public static readonly StyledProperty<double> ImageSizeProperty = AvaloniaProperty.Register<ImageEditor, double>(nameof(ImageSize), 76);

    /// <summary>
    /// The default radius of 38 is half the default ImageSize of 76, so changing one without the
    /// other changes that ratio.
    /// </summary>
    public static readonly StyledProperty<CornerRadius> ImageCornerRadiusProperty = AvaloniaProperty.Register<ImageEditor, CornerRadius>(nameof(ImageCornerRadius), new CornerRadius(38));

    public static readonly StyledProperty<bool> PreserveAspectRatioProperty = AvaloniaProperty.Register<ImageEditor, bool>(nameof(PreserveAspectRatio));

    public static readonly StyledProperty<bool> CanEditProperty = AvaloniaProperty.Register<ImageEditor, bool>(nameof(CanEdit), true);

    /// <summary>
    /// HasImage is not derived from ImageSource; it must be set on its own, and it gates the remove
    /// event.
    /// </summary>
    public static readonly StyledProperty<bool> HasImageProperty = AvaloniaProperty.Register<ImageEditor, bool>(nameof(HasImage));

    /// <summary>
    /// While true, both the choose and remove events are suppressed.
    /// </summary>
    public static readonly StyledProperty<bool> IsBusyProperty = AvaloniaProperty.Register<ImageEditor, bool>(nameof(IsBusy));

    public bool PreserveAspectRatio { get => GetValue(PreserveAspectRatioProperty); set => SetValue(PreserveAspectRatioProperty, value); }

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

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
    public double ImageSize { get => GetValue(ImageSizeProperty); set => SetValue(ImageSizeProperty, value); }
    public CornerRadius ImageCornerRadius { get => GetValue(ImageCornerRadiusProperty); set => SetValue(ImageCornerRadiusProperty, value); }
    public bool CanEdit { get => GetValue(CanEditProperty); set => SetValue(CanEditProperty, value); }
    public bool HasImage { get => GetValue(HasImageProperty); set => SetValue(HasImageProperty, value); }
    public bool IsBusy { get => GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }

    /// <summary>
    /// These are plain CLR events, not routed events; handlers get this control as sender and the
    /// button's click args.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? ChooseRequested;

    public event EventHandler<RoutedEventArgs>? RemoveRequested;

    public ImageEditor()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A click while editing is off or the control is busy raises nothing, so the handler never
    /// runs during a pending operation.
    /// </summary>
    private void OnChooseClicked(object? sender, RoutedEventArgs e)
    {
        if (CanEdit && !IsBusy)
            ChooseRequested?.Invoke(this, e);
    }

    /// <summary>
    /// Removal additionally needs HasImage, so clicking with no image set raises nothing.
    /// </summary>
    private void OnRemoveClicked(object? sender, RoutedEventArgs e)
    {
        if (CanEdit && HasImage && !IsBusy)
            RemoveRequested?.Invoke(this, e);
    }
}

using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.ViewModels.Workspace;

namespace JobTracker.Client.Avalonia.Controls;

/// <summary>
/// One organisation in a choice list: its logo or initials, name and membership, and a check when
/// it is the current one. Its DataContext is a <see cref="WorkspaceOrganizationChoice"/>.
/// </summary>
public sealed class OrganizationChoiceRow : UserControl
{
    private readonly IdentityImage _image = new() { Width = 30, Height = 30 };

    public OrganizationChoiceRow()
    {
        _image.Bind(IdentityImage.InitialsProperty, new Binding(nameof(WorkspaceOrganizationChoice.Initials)));
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(WorkspaceOrganizationChoice.Name)));
        var membership = new TextBlock { Classes = { "muted" } };
        membership.Bind(TextBlock.TextProperty, new Binding(nameof(WorkspaceOrganizationChoice.Membership)));
        membership.Bind(TextBlock.FontSizeProperty, membership.GetResourceObservable("AppFontCaption"));
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children = { name, membership } };
        Grid.SetColumn(text, 1);
        var current = new PathIcon { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        current.Bind(PathIcon.DataProperty, current.GetResourceObservable("AppIconCheck"));
        current.Bind(IsVisibleProperty, new Binding(nameof(WorkspaceOrganizationChoice.IsCurrent)));
        Grid.SetColumn(current, 2);
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
            Children = { _image, text, current }
        };
    }

    /// <summary>Shows the organisation's logo thumbnail when it has one; without a cache the initials stay.</summary>
    public async Task LoadImageAsync(AvaloniaOrganizationImageCache? images)
    {
        if (images is null || DataContext is not WorkspaceOrganizationChoice { LogoImageVersion: { } version } choice)
            return;
        var image = await images.GetThumbnailAsync(choice.OrganizationId, version);
        if (ReferenceEquals(DataContext, choice))
            _image.ImageSource = image;
    }
}

/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.Styling;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobItemListView : UserControl
{
    public JobItemListView()
    {
        // Builds the controls declared in the XAML.
        InitializeComponent();
    }
}

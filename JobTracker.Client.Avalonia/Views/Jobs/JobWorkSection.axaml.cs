/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML-defined content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobWorkSection : UserControl
{
    public JobWorkSection()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for an Avalonia user control whose layout is defined in XAML.
 */
using Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobItemsSection : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML markup into this control.
    /// </summary>
    public JobItemsSection() => InitializeComponent();
}

/*
 * Avalonia user control whose constructor only builds the layout declared in its paired XAML.
 */
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobHistoryView : UserControl
{
    public JobHistoryView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose content comes from markup, loaded by InitializeComponent in the
 * constructor.
 */
using Avalonia.Controls;
using JobTracker.Client.Core.ViewModels.Workspace;

namespace JobTracker.Client.Avalonia.Views.Dashboard;

public partial class JobDashboardView : UserControl
{
    public JobDashboardView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor loads its layout from the paired XAML.
 */
using Avalonia.Controls;
using JobTracker.Client.Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Views.Dashboard;

public partial class InventoryDashboardView : UserControl
{
    public InventoryDashboardView() => InitializeComponent();
}

namespace JobTracker.Client.Core.ViewModels.Workspace;

/// <summary>
/// The records the Workspace can open a grid on.
/// </summary>
public enum DashboardDirectory
{
    /// <summary>
    /// Each value names a grid the Workspace can open, so adding one needs a matching grid.
    /// </summary>
    Customers,
    Quotes,
    Invoices
}

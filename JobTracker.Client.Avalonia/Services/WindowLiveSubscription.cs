using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.Enums;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>
/// Keeps an open window's customer data live: server changes in its organization, and a restored
/// connection, run its refresh while the window is shown. The subscription ends when it closes.
/// </summary>
public static class WindowLiveSubscription
{
    /// <summary>
    /// Customer changes always refresh; job changes also do unless <paramref name="includeJobs"/>
    /// is false (a window that lists only customers). Without an events service nothing is observed.
    /// </summary>
    public static void ObserveCustomers(Window window, ServerEventsService? events, Guid organizationId, Func<Task> refresh, bool includeJobs = true)
    {
        if (events is null)
        {
            return;
        }

        Task OnWorkspaceChanged(WorkspaceChangedEvent change, CancellationToken ct)
            => window.IsVisible && !ct.IsCancellationRequested && change.OrganizationId == organizationId
               && (change.Kind == WorkspaceChangeKind.Customers || includeJobs && change.Kind == WorkspaceChangeKind.Jobs)
                ? refresh()
                : Task.CompletedTask;

        Task OnConnectionRestored(bool restored, CancellationToken ct)
            => window.IsVisible && !ct.IsCancellationRequested ? refresh() : Task.CompletedTask;

        events.WorkspaceChanged += OnWorkspaceChanged;
        events.ConnectionRestored += OnConnectionRestored;
        window.Closed += (_, _) =>
        {
            events.WorkspaceChanged -= OnWorkspaceChanged;
            events.ConnectionRestored -= OnConnectionRestored;
        };
    }
}

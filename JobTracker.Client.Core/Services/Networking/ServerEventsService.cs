using System.Text.Json;
using CyvaTia.Commands.CommandFlow.Core;
using CyvaTia.Commands.CommandFlow.Interfaces;
using CyvaTia.Commands.CommandFlow.Rules;
using JobTracker.Client.Core.Logging;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.Commands.Events.Organizations;
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Core.Services.Networking;

/// <summary>
/// Turns server notifications into async events raised on the UI context. It registers its
/// handlers when built, so it must exist before the first connection.
/// </summary>
public sealed class ServerEventsService
{
    public const string WorkspaceChangedCommand = "WORKSPACE_CHANGED_EVENT";
    public const string OrganizationContextChangedCommand = "ORGANIZATION_CONTEXT_CHANGED_EVENT";

    private readonly ILogger<ServerEventsService> _logger;
    private SynchronizationContext? _ui;

    public ServerEventsService(CommandDispatcher dispatcher, ILogger<ServerEventsService> logger)
    {
        _logger = logger;
        dispatcher.Register(WorkspaceChangedCommand,
            (context, ct) => ReceiveAsync<WorkspaceChangedEvent>(WorkspaceChangedCommand, context, () => WorkspaceChanged, ct));
        dispatcher.Register(OrganizationContextChangedCommand,
            (context, ct) => ReceiveAsync<OrganizationContextChangedEvent>(OrganizationContextChangedCommand, context, () => OrganizationContextChanged, ct));
    }

    public event Func<WorkspaceChangedEvent, CancellationToken, Task>? WorkspaceChanged;
    public event Func<OrganizationContextChangedEvent, CancellationToken, Task>? OrganizationContextChanged;
    /// <summary>Raised once a recovery has given write access back; the flag says whether the transport was reconnected.</summary>
    public event Func<bool, CancellationToken, Task>? ConnectionRestored;

    public void SetUiSynchronizationContext(SynchronizationContext context) => _ui = context;

    internal Task RaiseConnectionRestoredAsync(bool reconnected, CancellationToken cancellationToken = default)
        => PublishAsync(ConnectionRestored, reconnected, cancellationToken);

    private Task ReceiveAsync<T>(string commandName, ICommandContext context,
        Func<Func<T, CancellationToken, Task>?> handlers, CancellationToken cancellationToken)
    {
        T notification;
        try
        {
            notification = context.PayloadAs<T>() ?? throw new JsonException("The notification has no payload.");
        }
        catch (Exception exception)
        {
            // A malformed notification is dropped; it must not fault the connection's receive loop.
            JobTrackerLog.InvalidServerNotification(_logger, exception, commandName);
            return Task.CompletedTask;
        }
        return PublishAsync(handlers(), notification, cancellationToken);
    }

    private async Task PublishAsync<T>(Func<T, CancellationToken, Task>? handlers, T notification,
        CancellationToken cancellationToken)
    {
        if (handlers is null) return;
        try
        {
            var ui = _ui;
            if (ui is null || ui == SynchronizationContext.Current)
                await InvokeAsync(handlers, notification, cancellationToken).ConfigureAwait(false);
            else
                await ui.PostAsync(() => InvokeAsync(handlers, notification, cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            JobTrackerLog.ServerNotificationFailed(_logger, exception);
        }
    }

    private async Task InvokeAsync<T>(Func<T, CancellationToken, Task> handlers, T notification,
        CancellationToken cancellationToken)
    {
        // Each subscriber is awaited on its own, so one failing subscriber does not keep the
        // others from the notification. The awaits stay on the UI context.
        foreach (var handler in handlers.GetInvocationList().Cast<Func<T, CancellationToken, Task>>())
        {
            try
            {
                await handler(notification, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                JobTrackerLog.ServerSubscriberFailed(_logger, exception, typeof(T).Name);
            }
        }
    }
}

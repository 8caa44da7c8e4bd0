/*
 * Declares the client's command connection: its state with change and error events, connecting and
 * reconnecting, and three ways to send, namely a one-way command, a request awaiting a typed
 * response, and a validated action answered with a plain CommandResponse.
 */
using TELRATRONet.Base.Client.Enums;
using TELRATRONet.Base.Client.Models;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace TELRATRONet.Base.Client.Interfaces;

/// <summary>The command connection to the server: requests with their replies, actions and pushed notifications.</summary>
public interface IConnectionService
{
    bool IsConnected { get; }
    ConnectionState State { get; }
    int PendingRequestCount { get; }
    event Func<ConnectionStateChanged, CancellationToken, Task> StateChanged;
    event Func<Exception, CancellationToken, Task> ErrorOccurred;

    Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Reports whether a connection is open afterwards; ConnectionService gives false when no
    /// endpoint was ever connected and true at once when already connected.
    /// </summary>
    Task<bool> TryReconnectAsync(string? reason = null, CancellationToken cancellationToken = default);
    Task SendCommandAsync(ICommand command, CancellationToken cancellationToken = default);
    Task<TResponse> SendRequestAsync<TResponse>(IRequestCommand<TResponse> request, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default) where TResponse : CommandResponse;
    Task<CommandResponse> SendValidatedActionAsync(IValidatedActionCommand command, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);
}

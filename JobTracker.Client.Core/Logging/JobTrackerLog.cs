/*
 * Declares the client's structured log messages as partial methods that the
 * Microsoft.Extensions.Logging source generator implements, so callers pass a logger, the caught
 * exception and any named values instead of building strings. Each method has a fixed event id
 * from 1000 to 1011 and a level, with shutdown and teardown release failures at Debug and
 * notification publishing failures at Error.
 */
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Core.Logging;

internal static partial class JobTrackerLog
{
    /// <summary>
    /// Event ids should stay unique and unchanged, because log filters and queries can match on
    /// them rather than on the message text.
    /// </summary>
    [LoggerMessage(
        EventId = 1000,
        Level = LogLevel.Warning,
        Message = "The authenticated account snapshot could not be loaded.")]
    internal static partial void AccountSnapshotFailed(
        ILogger logger,
        Exception exception);

    [LoggerMessage(
        EventId = 1001,
        Level = LogLevel.Debug,
        Message = "The account event topic could not be released during shutdown.")]
    internal static partial void AccountTopicReleaseFailed(
        ILogger logger,
        Exception exception);

    /// <summary>
    /// The exception parameter fills no placeholder; the generator attaches it to the log entry.
    /// The placeholder CommandName is matched to the commandName parameter by name, ignoring case.
    /// </summary>
    [LoggerMessage(
        EventId = 1002,
        Level = LogLevel.Warning,
        Message =
            "An invalid server notification was ignored. CommandName={CommandName}")]
    internal static partial void InvalidServerNotification(
        ILogger logger,
        Exception exception,
        string commandName);

    /// <summary>
    /// A null organizationId is still logged, so a refresh failure with no organisation yields an
    /// empty OrganizationId value rather than skipping the entry.
    /// </summary>
    [LoggerMessage(
        EventId = 1003,
        Level = LogLevel.Warning,
        Message =
            "Organisation context could not be refreshed after {RefreshReason}. " +
            "OrganizationId={OrganizationId}")]
    internal static partial void OrganizationRefreshFailed(
        ILogger logger,
        Exception exception,
        string refreshReason,
        Guid? organizationId);

    [LoggerMessage(
        EventId = 1004,
        Level = LogLevel.Warning,
        Message = "A restored-topic subscriber failed.")]
    internal static partial void RestoredTopicSubscriberFailed(
        ILogger logger,
        Exception exception);

    [LoggerMessage(
        EventId = 1005,
        Level = LogLevel.Error,
        Message = "A server notification could not be published to the client.")]
    internal static partial void ServerNotificationFailed(
        ILogger logger,
        Exception exception);

    [LoggerMessage(
        EventId = 1006,
        Level = LogLevel.Error,
        Message =
            "A server-notification subscriber failed. NotificationType={NotificationType}")]
    internal static partial void ServerSubscriberFailed(
        ILogger logger,
        Exception exception,
        string notificationType);

    /// <summary>
    /// Unlike the other exception-bearing messages here, this one is logged at Information, so it
    /// is still recorded under a default Information minimum level.
    /// </summary>
    [LoggerMessage(
        EventId = 1007,
        Level = LogLevel.Information,
        Message =
            "An event topic was no longer authorized. CorrelationId={CorrelationId}")]
    internal static partial void TopicAuthorizationLost(
        ILogger logger,
        Exception exception,
        string correlationId);

    [LoggerMessage(
        EventId = 1008,
        Level = LogLevel.Debug,
        Message = "An event-topic release could not be sent during teardown.")]
    internal static partial void TopicReleaseFailed(
        ILogger logger,
        Exception exception);

    [LoggerMessage(
        EventId = 1009,
        Level = LogLevel.Warning,
        Message =
            "The server rejected an event-topic release. CorrelationId={CorrelationId}")]
    internal static partial void TopicReleaseRejected(
        ILogger logger,
        Exception exception,
        string correlationId);

    [LoggerMessage(
        EventId = 1010,
        Level = LogLevel.Warning,
        Message = "Authenticated event topics could not be restored.")]
    internal static partial void TopicsRestoreFailed(
        ILogger logger,
        Exception exception);

    /// <summary>
    /// The message text states that editing stays read-only, so it remains accurate only while
    /// callers keep editing disabled after this failure.
    /// </summary>
    [LoggerMessage(
        EventId = 1011,
        Level = LogLevel.Warning,
        Message = "Connection recovery did not complete. Editing remains read-only.")]
    internal static partial void ConnectionRecoveryFailed(
        ILogger logger,
        Exception exception);
}

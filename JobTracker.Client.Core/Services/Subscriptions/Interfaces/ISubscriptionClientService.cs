/*
 * Declares calls to subscribe to and unsubscribe from topics, one at a time or by list. It also
 * declares a session-ready switch and a TopicsRestored event whose handlers return a Task.
 */
namespace JobTracker.Client.Core.Services.Subscriptions.Interfaces;

public interface ISubscriptionClientService
{
    event Func<Task>? TopicsRestored;

    Task SubscribeToAsync(string topic, CancellationToken cancellationToken = default);

    Task UnsubscribeFromAsync(string topic, CancellationToken cancellationToken = default);

    Task SubscribeToListAsync(IEnumerable<string> topics, CancellationToken cancellationToken = default);

    Task UnsubscribeFromListAsync(IEnumerable<string> topics, CancellationToken cancellationToken = default);

    /// <summary>
    /// clearDesiredTopics is false unless the caller passes it.
    /// </summary>
    Task SetSessionReadyAsync(bool isReady, bool clearDesiredTopics = false, CancellationToken cancellationToken = default);
}

using Avalonia.Threading;

namespace JobTracker.Client.Avalonia.Services
{
    /// <summary>
    /// Posts continuations onto the Avalonia UI thread.
    /// </summary>
    public sealed class AvaloniaUiSynchronizationContext : SynchronizationContext
    {
        /// <inheritdoc />
        public override void Post(SendOrPostCallback callback, object? state)
        {
            ArgumentNullException.ThrowIfNull(callback);
            // Posts asynchronously even from the UI thread, so a continuation never runs inline
            // inside Post.
            Dispatcher.UIThread.Post(() => callback(state));
        }
    }
}

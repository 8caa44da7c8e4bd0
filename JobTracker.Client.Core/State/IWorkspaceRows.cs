using System;

namespace JobTracker.Client.Core.State;

/// <summary>
/// The common shape of a directory row collection.
/// </summary>
public interface IWorkspaceRows
{
    /// <summary>Fired just before the collection starts refreshing.</summary>
    event Action RefreshStarting;

    /// <summary>Fired once the refresh is done.</summary>
    event Action RefreshCompleted;

    /// <summary>The identity of <paramref name="row"/>, for locating it again after a reload.</summary>
    object KeyOf(object row);
}

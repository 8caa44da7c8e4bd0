using System;

namespace JobTracker.Client.Avalonia.Navigation;

/// <summary>
/// A view with its own page history, which the window's Back and Forward buttons step through
/// before the window's own history.
/// </summary>
public interface IHeaderNavigationHost
{
    bool CanGoBack { get; }

    bool CanGoForward { get; }

    void GoBack();

    void GoForward();

    event Action? NavigationStateChanged;
}

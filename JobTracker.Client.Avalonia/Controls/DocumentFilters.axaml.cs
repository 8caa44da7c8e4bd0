/*
 * Runs RefreshAsync on the DocumentFilterViewModel in the DataContext, either from the refresh
 * handler or when Enter is pressed in the search box. MaxSearchLength is a styled property that
 * defaults to 200.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Documents;

namespace JobTracker.Client.Avalonia.Controls;

public partial class DocumentFilters : UserControl
{
    public static readonly global::Avalonia.StyledProperty<int> MaxSearchLengthProperty =
        global::Avalonia.AvaloniaProperty.Register<DocumentFilters, int>(nameof(MaxSearchLength), 200);

    public DocumentFilters()
    {
        InitializeComponent();
    }

    public int MaxSearchLength
    {
        get => GetValue(MaxSearchLengthProperty);
        set => SetValue(MaxSearchLengthProperty, value);
    }

    private async void OnRefresh(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DocumentFilterViewModel filter)
        {
            await filter.RefreshAsync();
        }
    }

    private async void OnSearchKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not DocumentFilterViewModel filter)
        {
            return;
        }

        // Handled is set before the await because, once awaiting, the key event has already
        // finished routing to other handlers.
        e.Handled = true;
        await filter.RefreshAsync();
    }
}

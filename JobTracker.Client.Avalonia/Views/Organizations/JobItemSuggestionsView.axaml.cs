/*
 * Once given a jobs view model and loaded, runs its item-suggestions command, binds to the
 * resulting editor, and lets the user reload the latest suggestions after confirming any unsaved
 * edits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.ViewModels.Jobs;

namespace JobTracker.Client.Avalonia.Views.Organizations;

public partial class JobItemSuggestionsView : UserControl
{
    JobsViewModel? _jobs;

    public JobItemSuggestionsView()
    {
        InitializeComponent();
        // Keeps bindings empty until OnLoaded has an editor to show.
        DataContext = null;
        Loaded += OnLoaded;
    }

    public void Configure(JobsViewModel jobs)
    {
        _jobs = jobs;
    }

    async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_jobs is null)
            return;

        var load = _jobs.ManageItemSuggestionsCommand.ExecuteAsync(null);
        // Binds before awaiting so the editor shows while loading; the second assignment reads the
        // property again after the command finishes.
        DataContext = _jobs.ItemSuggestionsEditor;
        await load;
        DataContext = _jobs.ItemSuggestionsEditor;
    }

    async void OnUseLatest(object? sender, RoutedEventArgs e)
    {
        // Ignores the click while loading or when no editor is bound.
        if (DataContext is not JobItemSuggestionsViewModel editor || editor.IsBusy)
            return;

        if (editor.IsDirty)
        {
            var window = TopLevel.GetTopLevel(this) as Window;
            // Without a window no dialog can be shown, so the edits are kept.
            if (window is null || !await JobDraftConfirmation.ShowAsync(window, "Discard your edits and use the latest suggested items?"))
                return;
        }

        await editor.LoadAsync();
    }
}

/*
 * Shows an editable quick job and a convert button whose visibility and enabled state follow both
 * the editor and the jobs workspace. The constructor exposes the editor's dirty and busy flags to
 * the base window, subscribes to property changes on both view models, and unsubscribes when the
 * window closes. A quick job with no saved intake closes the window without a prompt once it
 * saves.
 */
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Core.ViewModels.Jobs;

namespace JobTracker.Client.Avalonia.Windows.Jobs;

public partial class QuickJobWindow:
    JobDocumentWindow
{
    private JobsViewModel? _workspace;

    public QuickJobWindow()
        => InitializeComponent(true);

    public QuickJobWindow(QuickJobEditorViewModel editor,
                          JobsViewModel workspace):
        this()
    {
        _workspace = workspace;
        DataContext = editor;
        HasUnsavedChanges = () => editor.IsDirty;
        HasPendingOperation = () => editor.IsBusy;

        // An intake that is already saved keeps the window open on later saves.
        if (editor.SavedIntake == null)
            editor.Saved += OnCreated;

        workspace.PropertyChanged += OnAccessChanged;
        editor.PropertyChanged +=
            OnAccessChanged;
        // Sets the button state once, since no property change has fired yet.
        RefreshAccess();
        // Detaching here stops the view models from calling RefreshAccess on a closed window.
        Closed += (_, _) =>
        {
            editor.Saved -= OnCreated;
            workspace.PropertyChanged -=
                OnAccessChanged;
            editor.PropertyChanged -=
                OnAccessChanged;
        };
    }

    private void OnAccessChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
        => RefreshAccess();

    private void RefreshAccess()
    {
        // A null workspace hides the button, as does an archived quick job.
        ConvertButton.IsVisible =
            _workspace?.CanConvert == true &&
            DataContext is
            QuickJobEditorViewModel { IsArchived: false };
        // Notes of only spaces keep the button disabled.
        ConvertButton.IsEnabled =
            DataContext is QuickJobEditorViewModel editor &&
            !editor.IsBusy &&
            editor.SavedIntake?.ConvertedJobId == null &&
            !string.IsNullOrWhiteSpace(editor.Notes);
    }

    private void OnCreated()
        => CloseWithoutPrompt();

    private async void OnUseLatest(
        object? sender,
        global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A busy editor skips the prompt and changes nothing.
        if (DataContext is
                QuickJobEditorViewModel editor &&
            !editor.IsBusy &&
            await JobDraftConfirmation
                .ShowAsync(
                    this,
                    "Discard your edits and use the latest " +
                    "quick job?"))
            editor.UseLatest();
    }

    private void OnCloseClicked(
        object? sender,
        global::Avalonia.Interactivity.RoutedEventArgs e)
        => Close();

    private void OnConvertClicked(
        object? sender,
        global::Avalonia.Interactivity.RoutedEventArgs e)
        => _workspace?.ConvertCaptureCommand.Execute(
            DataContext as QuickJobEditorViewModel);
}

/*
 * Shows the quote list and opens each editor the model requests in its own owned window,
 * activating an already open window for the same organization and quote instead of opening
 * another. Shown editors are tracked with their windows so that closing a window also closes its
 * editor, and the model's close-all event closes every tracked window without prompting. The list
 * refreshes after the control loads.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Avalonia.Windows.Quotes;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Client.Avalonia.Views.Quotes;

public partial class QuotesView : UserControl
{
    public QuoteListViewModel? ViewModel => DataContext as QuoteListViewModel;

    /// <summary>
    /// Holds only editors whose window was created here; each entry is removed when its window
    /// closes.
    /// </summary>
    private readonly Dictionary<QuoteEditorViewModel, QuoteEditorWindow> _windows = new();

    public QuotesView()
    {
        InitializeComponent();
    }

    public QuotesView(QuoteListViewModel model) : this()
    {
        DataContext = model;
        List.OpenRequested += (QuoteSummaryDto quote) => _ = model.OpenAsync(quote);
        model.EditorRequested += async (editor) =>
        {
            if (RecordWindows.Activate(
                    editor.OrganizationId,
                    "quotes.view",
                    editor.QuoteId,
                    out object? existingWindow))
            {
                // A window for this quote was activated instead; a different editor instance for
                // it is discarded.
                if (!ReferenceEquals(editor, existingWindow))
                    model.CloseEditor(editor);
                return;
            }

            // Without a Window as top level, the editor is neither shown nor closed.
            if (TopLevel.GetTopLevel(this) is not Window owner)
                return;

            QuoteEditorWindow window = new(editor);
            _windows.Add(editor, window);
            window.Closed += (_, _) =>
            {
                _windows.Remove(editor);
                model.CloseEditor(editor);
            };
            await RecordWindows.ShowAsync(
                owner,
                editor.OrganizationId,
                "quotes.view",
                editor.QuoteId,
                window);
        };
        model.EditorsClosed += () =>
        {
            // Copied with ToArray because each window's Closed handler removes its entry from
            // _windows during the loop.
            foreach (QuoteEditorWindow window in _windows.Values.ToArray())
                window.CloseWithoutPrompt();
        };
        Loaded += async (_, _) => await model.RefreshAsync();
    }
}

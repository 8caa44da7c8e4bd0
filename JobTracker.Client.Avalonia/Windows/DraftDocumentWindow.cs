/*
 * Decides whether the window may close. The Closing handler cancels while an operation is pending
 * and lets a window with no unsaved changes close. With unsaved changes it cancels, then asks for
 * confirmation asynchronously and, if accepted, closes again through CloseWithoutPrompt, whose
 * bypass flag skips these checks and which first closes owned windows.
 */
#nullable disable
using System;
using System.Linq;
using JobTracker.Client.Avalonia.Services;
using Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Windows;

/// <summary>
/// Common close-confirmation behavior for document-style windows. Concrete
/// forms still own their data model, so each form supplies its dirty-state
/// predicate while inheriting one consistent exit path.
/// </summary>
public class DraftDocumentWindow : Window
{
    private bool _allowClose;
    private bool _checkingClose;

    protected Func<bool> HasUnsavedChanges { get; set; } = () => false;
    protected Func<bool> HasPendingOperation { get; set; } = () => false;
    internal bool HasEntries => HasUnsavedChanges();
    internal bool IsWorking => HasPendingOperation();

    public DraftDocumentWindow()
    {
        Closing += OnDocumentClosing;
    }

    public void CloseWithoutPrompt()
    {
        _allowClose = true;
        // Loops over a copy, so closing owned windows does not change the collection being
        // enumerated.
        foreach (var owned in OwnedWindows.ToArray())
        {
            if (owned is DraftDocumentWindow document)
                document.CloseWithoutPrompt();
            else
                owned.Close();
        }

        Close();
    }

    private async void OnDocumentClosing(object sender, WindowClosingEventArgs e)
    {
        if (_allowClose)
            return;

        if (HasPendingOperation())
        {
            e.Cancel = true;
            return;
        }

        if (!HasUnsavedChanges())
            return;

        // Cancel before awaiting, because the close decision is made at the first await. A
        // repeated close attempt while the dialog is open is cancelled without showing a second
        // dialog.
        e.Cancel = true;
        if (_checkingClose)
            return;

        _checkingClose = true;
        try
        {
            if (await JobDraftConfirmation.ShowAsync(
                this,
                "Discard the unsaved changes in this window? Saved records will remain."))
            {
                CloseWithoutPrompt();
            }
        }
        finally
        {
            _checkingClose = false;
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Client.Avalonia.Windows.Printing;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.ViewModels.Documents;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Services.Desktop;

/// <summary>
/// "Save and email" for a sales document: the saved document is written as a PDF where the user
/// chooses, then an email to its recipient is opened for the PDF to be attached.
/// </summary>
public static class DocumentEmail
{
    public static async Task FromEditorAsync(Window owner, SalesDocumentEditorViewModel editor, DocumentPreviewSource source)
    {
        editor.IsBusy = true;
        editor.ErrorMessage = string.Empty;
        try
        {
            var preferences = AppBootstrapper.Services.GetRequiredService<IPreferencesService>();
            using var document = await source.LoadAsync(DocumentPreviewWindow.PaperFor(preferences, source.PaperPreference), CancellationToken.None);
            // Declining to save the PDF ends here, so no email goes out without its document.
            if (!await DocumentPreviewWindow.SavePdfAsync(owner, document, source.FileName()))
                return;
            var draft = source.EmailDraft?.Invoke() ?? new DocumentEmailDraft(editor.Email, "document", source.FileName(), null);
            if (!await DocumentPreviewWindow.OpenEmailAsync(owner, draft))
                editor.ErrorMessage = "The PDF was saved, but your email app could not be opened. Attach the PDF to a new email.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            editor.ErrorMessage = exception is InvalidOperationException && exception.Message.Length > 0
                ? exception.Message
                : "The document could not be prepared for email.";
        }
        finally
        {
            editor.IsBusy = false;
        }
    }
}

using JobTracker.Client.Avalonia.Enums.Printing;

namespace JobTracker.Client.Avalonia.Models.Printing;

/// <summary>
/// Supplies one already-saved document for interactive preview and printing.
/// Keeping retrieval behind this delegate allows the same dialog to print
/// server DTOs without exposing API details to the UI.
/// </summary>
/// <param name="OrganizationId">The organisation whose settings apply to the document.</param>
/// <param name="Title">The dialog title shown to the user.</param>
/// <param name="PaperPreference">The document type's normal paper, used only for opening.</param>
/// <param name="CanPrint">Whether the currently selected document has been saved and can be printed.</param>
/// <param name="Summary">Status text shown above the preview; it includes why printing is disabled.</param>
/// <param name="FileName">The file name used when saving the document as a PDF.</param>
/// <param name="LoadAsync">Creates a print-ready document for the supplied paper format.</param>
/// <param name="EmailDraft">Optional saved-document email draft, evaluated when the action is invoked.</param>
public sealed record DocumentPreviewSource(
    Guid OrganizationId,
    string Title,
    string PaperPreference,
    Func<bool> CanPrint,
    Func<string> Summary,
    Func<string> FileName,
    Func<JobCardPaper, CancellationToken, Task<PrintDocument>> LoadAsync,
    Func<DocumentEmailDraft?>? EmailDraft = null);

/*
 * Previews one document from a DocumentPreviewSource and lets the user save it as a PDF, print it
 * or start an email about it. LoadAsync asks the source for a PrintDocument on the selected paper,
 * decodes each page's preview PNG into a Bitmap and stacks the pages in a scrolling panel.
 * Changing the paper stores the choice and loads again, a restored server connection retries a
 * load that failed, and session changes refresh the summary and button state. The window owns the
 * loaded document and its bitmaps: ClearDocument swaps them out together and Dispose releases
 * them. Save, Print and Email are enabled only after a load succeeds and the source reports
 * CanPrint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Enums.Accounts;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows.Printing;

/// <summary>
/// Shows the pages of one saved document on the chosen paper, and saves it as a PDF, prints it or
/// starts an email draft for it. The paper choice is kept per document type in the preferences.
/// </summary>
public class DocumentPreviewWindow : Window, IDisposable
{
    /// <summary>
    /// File type given to the save picker, so the dialog offers and suggests the .pdf extension.
    /// </summary>
    private static readonly FilePickerFileType Pdf = new("PDF document") { Patterns = ["*.pdf"], MimeTypes = ["application/pdf"] };

    /// <summary>
    /// Null when only the parameterless constructor ran; LoadAsync and every action then return
    /// without doing anything.
    /// </summary>
    private readonly DocumentPreviewSource? _source;
    private readonly IPreferencesService? _preferences;
    private readonly ServerEventsService? _events;
    private readonly OrganizationSessionStore? _session;
    private readonly TextBlock _summary = new() { Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _error = new() { Classes = { "error" }, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly ProgressBar _busy = new() { Height = 2, IsIndeterminate = true, IsVisible = false };
    private readonly StackPanel _pages = new() { Spacing = 18, Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ComboBox _paper = new() { ItemsSource = Enum.GetValues<JobCardPaper>(), MinWidth = 110 };
    private readonly Button _email = new() { Content = "Email…", Classes = { "secondary" } };
    private readonly Button _save = new() { Content = "Save PDF…", Classes = { "secondary" } };
    private readonly Button _print = new() { Content = "Print", Classes = { "primary" } };
    /// <summary>
    /// Bitmaps behind the shown pages; ClearDocument disposes them when the pages are replaced or
    /// the window is disposed.
    /// </summary>
    private readonly List<Bitmap> _bitmaps = [];
    /// <summary>
    /// Document whose pages are shown; owned here and disposed by ClearDocument.
    /// </summary>
    private PrintDocument? _document;
    /// <summary>
    /// Token source of the newest load; starting a load cancels the previous one through it.
    /// </summary>
    private CancellationTokenSource? _loading;
    /// <summary>
    /// True when the last load threw; it keeps the actions disabled and lets OnConnectionRestored
    /// retry.
    /// </summary>
    private bool _failed;
    private bool _disposed;

    /// <summary>
    /// Builds a four-row layout: a 40-pixel title bar, a header with title, summary, busy bar and
    /// error text, the scrolling pages, and a footer with the paper choice and actions.
    /// </summary>
    public DocumentPreviewWindow()
    {
        Classes.Add("document-window");
        Width = 900;
        Height = 900;
        MinWidth = 560;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bound to the resource rather than read once, so the window follows theme resource
        // changes.
        this.Bind(BackgroundProperty, this.GetResourceObservable("AppWindowBackgroundBrush"));

        var title = new TextBlock { Classes = { "page-title" } };
        // The header title mirrors the window Title, which the second constructor sets from the
        // source.
        title.Bind(TextBlock.TextProperty, this.GetObservable(TitleProperty));
        var header = new StackPanel { Spacing = 6, Margin = new Thickness(24, 16, 24, 12), Children = { title, _summary, _busy, _error } };
        Grid.SetRow(header, 1);

        var pages = new ScrollViewer
        {
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _pages
        };
        pages.Bind(BackgroundProperty, pages.GetResourceObservable("AppSecondaryBackgroundBrush"));
        Grid.SetRow(pages, 2);

        var close = new Button { Content = "Close", Classes = { "secondary", "offline-safe" } };
        close.Click += (_, _) => Close();
        _email.Click += async (_, _) => await EmailAsync();
        _save.Click += async (_, _) => await SavePdfAsync();
        _print.Click += async (_, _) => await PrintAsync();
        // Printing goes through the system's PDF handler on Windows; elsewhere the PDF is saved.
        _print.IsVisible = OperatingSystem.IsWindows();
        var paperLabel = new TextBlock { Text = "Paper", VerticalAlignment = VerticalAlignment.Center };
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                ColumnSpacing = 10,
                Children =
                {
                    paperLabel,
                    _paper,
                    new StackPanel { [Grid.ColumnProperty] = 3, Orientation = Orientation.Horizontal, Spacing = 10, Children = { _email, _save, _print, close } }
                }
            }
        };
        // The label stays in column 0, and the star column pushes the action buttons in column 3
        // to the right edge.
        Grid.SetColumn(_paper, 1);
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("AppCardBorderBrush"));
        footer.Bind(Border.PaddingProperty, footer.GetResourceObservable("AppFooterPadding"));
        Grid.SetRow(footer, 3);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("40,Auto,*,Auto"),
            Children = { new DocumentTitleBar(), header, pages, footer }
        };
        // With no source and no document, this leaves every action disabled and the summary empty.
        UpdateActions();
    }

    /// <summary>
    /// Wires a window to its source and services; the load itself waits for Opened.
    /// </summary>
    public DocumentPreviewWindow(DocumentPreviewSource source, IPreferencesService preferences, ServerEventsService events, OrganizationSessionStore session)
        : this()
    {
        _source = source;
        _preferences = preferences;
        _events = events;
        _session = session;
        Title = source.Title;
        // Email is shown only when the source offers a draft factory.
        _email.IsVisible = source.EmailDraft is not null;
        // Set before SelectionChanged is subscribed, so the stored choice neither writes the
        // preference back nor starts a load.
        _paper.SelectedItem = PaperFor(preferences, source.PaperPreference);
        _paper.SelectionChanged += async (_, _) =>
        {
            // A cleared selection changes nothing.
            if (_paper.SelectedItem is not JobCardPaper paper) return;
            preferences.Set(source.PaperPreference, paper.ToString());
            await LoadAsync();
        };
        // These services can outlive the window; Closed removes both handlers so they stop calling
        // it.
        session.PropertyChanged += OnSessionChanged;
        events.ConnectionRestored += OnConnectionRestored;
        Opened += async (_, _) =>
        {
            await LoadAsync();
            // The automatic print or save runs only when the first load gave a document without
            // failing; otherwise the error text stays in place.
            if (PrintOnOpen && _document is not null && !_failed)
            {
                if (OperatingSystem.IsWindows()) await PrintAsync();
                else await SavePdfAsync();
            }
        };
        Closed += (_, _) =>
        {
            session.PropertyChanged -= OnSessionChanged;
            events.ConnectionRestored -= OnConnectionRestored;
            // Stops any load still running when the window closes.
            _loading?.Cancel();
        };
    }

    /// <summary>Prints (on Windows) or saves the PDF as soon as the pages are ready.</summary>
    public bool PrintOnOpen { get; set; }

    /// <summary>
    /// Resolves the window's dependencies from the application's service container and tags the
    /// window with the given kind through RememberedWindow.
    /// </summary>
    public static DocumentPreviewWindow Create(DocumentPreviewSource source, DesktopWindowKind kind, bool printOnOpen)
    {
        var services = AppBootstrapper.Services;
        var window = new DocumentPreviewWindow(source, services.GetRequiredService<IPreferencesService>(),
            services.GetRequiredService<ServerEventsService>(), services.GetRequiredService<OrganizationSessionStore>())
        {
            PrintOnOpen = printOnOpen
        };
        RememberedWindow.SetKind(window, kind);
        return window;
    }

    /// <summary>The paper kept for a document type; without one, Letter in the US and Canada and A4 elsewhere.</summary>
    internal static JobCardPaper PaperFor(IPreferencesService preferences, string key)
    {
        // Example: with region CA and no stored value, the fallback is Letter; a stored "A4" gives
        // A4; a stored text that does not parse falls back again.
        var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
        var fallback = region is "US" or "CA" ? JobCardPaper.Letter : JobCardPaper.A4;
        return Enum.TryParse<JobCardPaper>(preferences.Get(key, fallback.ToString()), out var paper) ? paper : fallback;
    }

    /// <summary>Asks where to save and writes the document as a PDF; false when the user cancels.</summary>
    internal static async Task<bool> SavePdfAsync(TopLevel owner, PrintDocument document, string fileName)
    {
        // The picker itself asks before an existing file is replaced.
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save PDF",
            SuggestedFileName = fileName,
            DefaultExtension = "pdf",
            FileTypeChoices = [Pdf],
            ShowOverwritePrompt = true
        });
        // A null file means the picker was dismissed.
        if (file is null) return false;
        // The stream is closed once the PDF is written, before the method returns.
        await using var stream = await file.OpenWriteAsync();
        await document.WritePdfAsync(stream);
        return true;
    }

    /// <summary>Opens a new message in the user's email app, addressed and worded from the draft.</summary>
    internal static async Task<bool> OpenEmailAsync(TopLevel owner, DocumentEmailDraft draft)
    {
        // If EmailShortcut gives no URI for the address, a bare "mailto:" opens an unaddressed
        // message.
        var address = EmailShortcut.CreateUri(draft.Address)?.OriginalString ?? "mailto:";
        // EscapeDataString percent-encodes spaces, ampersands and line breaks, so "A & B" becomes
        // "A%20%26%20B" and cannot break the query.
        var uri = new Uri($"{address}?subject={Uri.EscapeDataString(draft.Subject)}&body={Uri.EscapeDataString(draft.Body)}");
        // The launcher's result is passed back, and EmailAsync shows an error when it is false.
        return await owner.Launcher.LaunchUriAsync(uri);
    }

    private async Task LoadAsync()
    {
        // LoadAsync does nothing without a source, after Dispose, or when no paper is selected.
        if (_source is null || _disposed || _paper.SelectedItem is not JobCardPaper paper) return;
        _loading?.Cancel();
        // The local copy keeps referring to this load after a newer one replaces _loading.
        var loading = _loading = new CancellationTokenSource();
        _busy.IsVisible = true;
        _error.IsVisible = false;
        try
        {
            // The token lets a newer load, Close or Dispose stop the source's work.
            var document = await _source.LoadAsync(paper, loading.Token);
            var bitmaps = new List<Bitmap>();
            for (var index = 0; index < document.Pages.Count; index++)
            {
                // Checked between pages, so a load that has been replaced stops rendering early.
                loading.Token.ThrowIfCancellationRequested();
                // Each page's PNG bytes are decoded into a Bitmap, and the wrapping stream is
                // released at the end of each iteration.
                using var png = new MemoryStream(await document.PreviewPngAsync(index, 2));
                bitmaps.Add(new Bitmap(png));
            }
            // A replaced load, or one that finishes after Dispose, releases its own document and
            // bitmaps and leaves the shown pages alone.
            if (loading.IsCancellationRequested || _disposed)
            {
                document.Dispose();
                bitmaps.ForEach(bitmap => bitmap.Dispose());
                return;
            }
            // The old pages are removed only once the new ones are ready, so they stay visible
            // while a reload runs.
            ClearDocument();
            _document = document;
            _bitmaps.AddRange(bitmaps);
            // Each page is an Image of the document's Width by Height, scaled uniformly inside a
            // white, shadowed card.
            foreach (var bitmap in bitmaps)
                _pages.Children.Add(new Border
                {
                    Background = Brushes.White,
                    BoxShadow = BoxShadows.Parse("0 2 10 0 #33000000"),
                    Child = new Image { Source = bitmap, Width = document.Width, Height = document.Height, Stretch = Stretch.Uniform }
                });
            // A successful load clears the failure left by an earlier one.
            _failed = false;
        }
        catch (OperationCanceledException) when (loading.IsCancellationRequested)
        {
            // Only cancellation by this load's own token is silent; any other
            // OperationCanceledException falls to the next catch as a failure.
            return;
        }
        catch (Exception exception)
        {
            // Only an InvalidOperationException with a message shows that message; every other
            // error shows the generic text.
            _failed = true;
            ShowError(exception is InvalidOperationException && exception.Message.Length > 0
                ? exception.Message : "The document could not be prepared.");
        }
        finally
        {
            // Only the newest load hides the busy bar, so a replaced load finishing late cannot
            // hide the bar of the load still running.
            if (ReferenceEquals(_loading, loading)) _busy.IsVisible = false;
            // Runs after every outcome, cancelled ones included, so the buttons match the current
            // document and failure state.
            UpdateActions();
        }
    }

    /// <summary>
    /// Applies the same conditions as UpdateActions at the moment of the click; a cancelled picker
    /// returns quietly.
    /// </summary>
    private async Task SavePdfAsync()
    {
        if (_document is null || _source is null || !_source.CanPrint()) return;
        try
        {
            await SavePdfAsync(this, _document, _source.FileName());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowError("The PDF could not be saved. Choose another folder and try again.");
        }
    }

    /// <summary>Writes the PDF to a temporary file and hands it to the system's print command.</summary>
    private async Task PrintAsync()
    {
        // Checks the same conditions as UpdateActions again at the moment of the click.
        if (_document is null || _source is null || !_source.CanPrint()) return;
        try
        {
            // A fresh "N"-format Guid folder per print lets the source's file name be used as it
            // is, without meeting the file of an earlier print.
            var folder = Path.Combine(Path.GetTempPath(), "JobTracker", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, _source.FileName());
            // The block form closes the file before Process.Start, so the print handler opens a
            // complete PDF.
            await using (var stream = File.Create(path))
                await _document.WritePdfAsync(stream);
            // Hands the file to the shell with the "print" verb, which is why the Print button is
            // shown only on Windows.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            ShowError("The document could not be sent to the printer. Save it as a PDF and print it from there.");
        }
    }

    private async Task EmailAsync()
    {
        // The draft is built when the user clicks; a missing factory or a null draft does nothing.
        if (_source?.EmailDraft?.Invoke() is not { } draft) return;
        try
        {
            // A false launch result and a thrown error both end in the same message, except for
            // OutOfMemoryException, which is not caught.
            if (!await OpenEmailAsync(this, draft))
                ShowError("Your email app could not be opened. Save the PDF and attach it to a new email.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError("Your email app could not be opened. Save the PDF and attach it to a new email.");
        }
    }

    /// <summary>
    /// The message stays visible until the next load hides it.
    /// </summary>
    private void ShowError(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }

    private void UpdateActions()
    {
        // Comparing CanPrint() with true also covers a null source, which gives null and so not
        // ready.
        var ready = _document is not null && !_failed && _source?.CanPrint() == true;
        // The summary is recomputed on every call; SafeSummary turns a NullReferenceException from
        // the source into an empty summary.
        _summary.Text = _source is null ? string.Empty : SafeSummary(_source);
        _save.IsEnabled = _print.IsEnabled = _email.IsEnabled = ready;
    }

    private static string SafeSummary(DocumentPreviewSource source)
    {
        try { return source.Summary(); }
        catch (NullReferenceException) { return string.Empty; }
    }

    /// <summary>
    /// PropertyChanged is not assumed to arrive on the UI thread, so the refresh is posted there.
    /// </summary>
    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
        => global::Avalonia.Threading.Dispatcher.UIThread.Post(UpdateActions);

    /// <summary>
    /// Retries only after a failed load, while the window is shown and the event is not cancelled;
    /// the reconnected flag is not used.
    /// </summary>
    private Task OnConnectionRestored(bool restored, CancellationToken ct)
        => _failed && IsVisible && !ct.IsCancellationRequested ? LoadAsync() : Task.CompletedTask;

    private void ClearDocument()
    {
        // The images are removed before their bitmaps are disposed, so no shown Image points at a
        // disposed bitmap.
        _pages.Children.Clear();
        foreach (var bitmap in _bitmaps) bitmap.Dispose();
        _bitmaps.Clear();
        _document?.Dispose();
        _document = null;
    }

    public void Dispose()
    {
        // A second call does nothing; the _disposed flag also makes a load that finishes later
        // discard its result.
        if (_disposed) return;
        _disposed = true;
        _loading?.Cancel();
        ClearDocument();
        GC.SuppressFinalize(this);
    }
}

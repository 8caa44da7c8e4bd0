/*
 * Connects a customer directory control to its view model, builds each row's context menu, and
 * keeps one editor window per editor view model. It also imports a contacts CSV and exports one or
 * more CSVs. Import reads the file with a size cap and strict UTF-8, and asks the model for a
 * first result to show as a preview. After the user confirms, it imports again for the previewed
 * row numbers. Export fetches the data, shows an options dialog and then writes either one CSV or
 * a zip. After every await, the model's CanImportXero or CanExportXero flag is checked again,
 * because state can change while a picker or dialog is open.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows.Customers;
using JobTracker.Client.Core.Enums.Customers;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Shared.Limits;
using System.IO.Compression;
using System.Text;

namespace JobTracker.Client.Avalonia.Views.Customers;

public partial class CustomersView : UserControl
{
    /// <summary>
    /// Null while DataContext is not a CustomersViewModel, as after the parameterless constructor
    /// alone, so every handler checks it before use.
    /// </summary>
    public CustomersViewModel? ViewModel => DataContext as CustomersViewModel;
    private static readonly FilePickerFileType CsvFiles = new("Xero contacts CSV") { Patterns = ["*.csv"] };
    private static readonly FilePickerFileType ZipFiles = new("ZIP of Xero contacts CSVs") { Patterns = ["*.zip"] };

    private Window? _owner;
    /// <summary>
    /// Holds the open window for each editor, so a repeated request activates that window instead
    /// of opening a second one.
    /// </summary>
    private readonly Dictionary<CustomerEditorViewModel, CustomerEditorWindow> _windows = [];

    public CustomersView()
    {
        InitializeComponent();
        DirectoryView.ShowStatusFilter = true;
        DirectoryView.EnableLayoutCustomization = true;
        DirectoryView.RowMenuFactory = CreateRowMenu;
        DirectoryView.OpenRequested += customer => ViewModel?.RunRowActionAsync(customer, CustomerRowAction.Open);
        DirectoryView.EditRequested += customer => ViewModel?.RunRowActionAsync(customer, CustomerRowAction.Edit);
    }

    public CustomersView(CustomersViewModel model, IOrganizationAddressClientService addresses) : this()
    {
        DataContext = model;
        // A request that arrives before Loaded has set _owner opens no window and leaves no
        // dictionary entry.
        model.EditorRequested += async editor =>
        {
            if (_windows.TryGetValue(editor, out var existing))
            {
                existing.Activate();
                return;
            }
            if (_owner is null) return;
            var window = new CustomerEditorWindow(editor, addresses);
            _windows.Add(editor, window);
            // Closing the window by any path removes the entry and tells the model, keeping the
            // two in step.
            window.Closed += (_, _) =>
            {
                _windows.Remove(editor);
                model.CloseEditor(editor);
            };
            await window.ShowRememberedAsync(_owner);
        };
        model.EditorsClosed += () =>
        {
            // Iterates over a snapshot because each close can raise Closed, whose handler removes
            // entries from _windows.
            foreach (var window in _windows.Values.ToArray()) window.CloseWithoutPrompt();
        };
        Loaded += async (_, _) =>
        {
            // Editor windows and dialogs need this owner, so it is captured once the control is
            // attached to a window.
            _owner = TopLevel.GetTopLevel(this) as Window;
            await model.Directory.InitializeAsync();
        };
    }

    /// <summary>
    /// Returns null, meaning no menu, when there is no view model. For an archived, merged customer
    /// the menu holds only Open, the email shortcut and the separator.
    /// </summary>
    private ContextMenu? CreateRowMenu(JobTracker.Shared.DTOs.Customers.CustomerDto customer)
    {
        if (ViewModel is not { } model) return null;
        var menu = new ContextMenu();
        void Action(string label, CustomerRowAction action)
        {
            var item = new MenuItem
            {
                Header = label,
                Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(
                    () => model.RunRowActionAsync(customer, action),
                    () => model.CanRunRowAction(customer, action))
            };
            // Only the Open item is marked as usable offline; ConnectionGuard governs the others.
            ConnectionGuard.SetAllowOffline(item, action == CustomerRowAction.Open);
            menu.Items.Add(item);
        }

        Action("Open", CustomerRowAction.Open);
        menu.Items.Add(EmailShortcut.MenuItem(this, customer.Details.Email, () =>
            model.CanRunRowAction(customer, CustomerRowAction.Open)));
        if (!customer.IsArchived)
        {
            Action("Edit", CustomerRowAction.Edit);
            Action("Create job", CustomerRowAction.CreateJob);
            Action("Merge customers…", CustomerRowAction.Merge);
        }
        menu.Items.Add(new Separator());

        // Merged customers get neither Archive nor Restore.
        if (!customer.IsMerged)
            Action(customer.IsArchived ? "Restore" : "Archive", customer.IsArchived
                ? CustomerRowAction.Restore
                : CustomerRowAction.Archive);
        return menu;
    }

    /// <summary>
    /// An async void event handler, so any exception outside the three caught kinds escapes the
    /// handler.
    /// </summary>
    private async void OnImportXero(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { CanImportXero: true } model || TopLevel.GetTopLevel(this) is not Window owner) return;
        try
        {
            var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import contacts from Xero",
                FileTypeFilter = [CsvFiles]
            });
            if (files.Count == 0 || !model.CanImportXero) return;
            using var file = files[0];
            string csv = await ReadContactsAsync(file);
            // The first call passes true and no row numbers, and its result is the preview. The
            // confirmed call later passes false with the preview's NewRowNumbers.
            var preview = await model.ImportXeroAsync(csv, true, null);
            if (preview is null || !model.CanImportXero) return;
            // Stops if the dialog returns false, the preview has no new contacts, or import is no
            // longer allowed.
            if (!await XeroCustomerTransferWindow.ForImport(file.Name, preview, false).ShowDialog<bool>(owner)
                || preview.NewContacts == 0
                || !model.CanImportXero)
                return;
            var result = await model.ImportXeroAsync(csv, false, preview.NewRowNumbers);
            // The result is shown again only when it differs from the preview. For example, if 5
            // new contacts were previewed but 4 were imported, the counts differ and the dialog
            // opens.
            if (result is not null && model.CanImportXero
                && (preview.NewContacts != result.NewContacts || !preview.Review.SequenceEqual(result.Review)))
                await XeroCustomerTransferWindow.ForImport(file.Name, result, true).ShowDialog<bool>(owner);
        }
        catch (DecoderFallbackException)
        {
            model.TransferError("Save the contacts CSV using UTF-8 and try again.");
        }
        catch (InvalidDataException error)
        {
            model.TransferError(error.Message);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            model.TransferError("The contacts file could not be read. Check its location and try again.");
        }
    }

    /// <summary>
    /// Buffers the whole file in 32 KiB blocks and checks the running total before each write, so
    /// memory never exceeds CustomerLimits.XeroImportBytes. If the buffer is 10 bytes under the
    /// limit and a full block arrives, it throws.
    /// </summary>
    private static async Task<string> ReadContactsAsync(IStorageFile file)
    {
        await using var source = await file.OpenReadAsync();
        using var buffer = new MemoryStream();
        var block = new byte[32 * 1024];
        int read;
        while ((read = await source.ReadAsync(block)) > 0)
        {
            if (buffer.Length + read > CustomerLimits.XeroImportBytes)
                throw new InvalidDataException("Choose a contacts CSV of up to 4 MB.");
            buffer.Write(block, 0, read);
        }
        buffer.Position = 0;
        // With throwOnInvalidBytes set, bad bytes throw instead of becoming replacement
        // characters. Byte order mark detection can switch to another Unicode encoding and skips a
        // UTF-8 mark.
        using var reader = new StreamReader(buffer, new UTF8Encoding(false, true), true);
        return await reader.ReadToEndAsync();
    }

    private async void OnExportXero(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { CanExportXero: true } model || TopLevel.GetTopLevel(this) is not Window owner) return;
        try
        {
            // The first export leaves out people and fills the options dialog. Only if the user
            // picks ExportPeople is the export fetched again with people included.
            var export = await model.ExportXeroAsync(false);
            if (export is null || !model.CanExportXero) return;
            var options = XeroCustomerTransferWindow.ForExport(export);
            if (!await options.ShowDialog<bool>(owner) || !model.CanExportXero) return;
            if (options.ExportPeople)
            {
                export = await model.ExportXeroAsync(true);
                if (export is null || !model.CanExportXero) return;
            }

            // More than one file means a zip, so the picker's filter and extension follow the same
            // choice.
            bool zip = export.Files.Count > 1;
            string extension = zip ? "zip" : "csv";
            var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export contacts for Xero",
                SuggestedFileName = $"Xero customers {DateTime.Today:yyyy-MM-dd}.{extension}",
                DefaultExtension = extension,
                FileTypeChoices = [zip ? ZipFiles : CsvFiles],
                ShowOverwritePrompt = true
            });
            if (file is null || !model.CanExportXero) return;
            using (file)
            {
                await SaveExportAsync(file, export);
                model.TransferMessage =
                    $"Exported {export.CustomerCount:N0} customers to {file.Name}.";
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            model.TransferError("The export could not be saved. Check the file location and try again.");
        }
    }

    private static async Task SaveExportAsync(IStorageFile file, JobTracker.Shared.DTOs.Customers.XeroContactExportDto export)
    {
        // Storage with no local path is written in place. A seekable stream is truncated first so
        // a shorter export leaves no old bytes at the end.
        string? path = file.TryGetLocalPath();
        if (path is null)
        {
            await using var stream = await file.OpenWriteAsync();
            if (stream.CanSeek) stream.SetLength(0);
            await WriteExportAsync(stream, export);
            return;
        }

        // The temporary file sits in the target's directory, and File.Move replaces the target
        // only after writing succeeds, so a failed write leaves the existing file as it was.
        string temporary = Path.Combine(Path.GetDirectoryName(path)!,
            $".{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await WriteExportAsync(stream, export);
            File.Move(temporary, path, true);
        }
        finally
        {
            // Removes the temporary file if writing or the move failed. After a successful move it
            // no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static async Task WriteExportAsync(Stream destination, JobTracker.Shared.DTOs.Customers.XeroContactExportDto export)
    {
        if (export.Files.Count == 1)
        {
            await WriteTextAsync(destination, export.Files[0]);
            return;
        }

        // leaveOpen is true so the caller, not the archive, disposes the destination stream.
        // Entries are named with three-digit numbers starting at 001.
        using var zip = new ZipArchive(destination, ZipArchiveMode.Create, true);
        for (int index = 0; index < export.Files.Count; index++)
        {
            var entry = zip.CreateEntry($"Xero customers {index + 1:000}.csv");
            await using var part = entry.Open();
            await WriteTextAsync(part, export.Files[index]);
        }
    }

    internal static async Task WriteTextAsync(Stream stream, string content)
    {
        // leaveOpen lets disposing the writer flush the text without closing the file or zip entry
        // stream. The encoding is built to emit a UTF-8 byte order mark.
        var writer = new StreamWriter(stream, new UTF8Encoding(true), leaveOpen: true);
        await using (writer) await writer.WriteAsync(content);
    }
}

/*
 * Shows a support log live in a window and lets the user save an exported report as a text file.
 * The constructor that takes a log subscribes to its change event and fills the text box from a
 * snapshot. Closing the window unsubscribes and clears the field, so later refreshes and exports
 * do nothing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Core.Services.Diagnostics;
using System.IO;

namespace JobTracker.Client.Avalonia.Windows;

public partial class SupportLogWindow : Window
{
    private SupportLog? _log;

    public SupportLogWindow()
    {
        InitializeComponent();
    }

    public SupportLogWindow(SupportLog log) : this()
    {
        _log = log;
        log.Changed += OnChanged;
        LogText.Text = log.Snapshot();
        Closed += (_, _) =>
        {
            log.Changed -= OnChanged;
            _log = null;
        };
    }

    private void OnChanged()
    {
        // The refresh is posted to the UI thread so the text box is only touched there, whatever
        // thread raised Changed.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Checked again because a post queued before the window closed can run after _log was
            // cleared.
            if (_log is not null)
                LogText.Text = _log.Snapshot();
        });
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        // A window built with the parameterless constructor has no log, so export does nothing.
        if (_log is null) return;
        var report = _log.Export(DesktopBuild.Version, DesktopBuild.Build);
        Feedback.Text = string.Empty;
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Save support report",
                SuggestedFileName = $"JobTracker-support-{DateTime.Now:yyyyMMdd-HHmm}.txt",
                DefaultExtension = "txt",
                FileTypeChoices = new[] { new global::Avalonia.Platform.Storage.FilePickerFileType("Text report") { Patterns = new[] { "*.txt" } } },
            });
            // Null means the picker was cancelled, and the feedback stays empty.
            if (file is null) return;
            await using (var stream = await file.OpenWriteAsync())
            {
                // Truncating keeps stale trailing bytes from remaining when an existing longer
                // file is overwritten.
                stream.SetLength(0);
                await using (var w = new StreamWriter(stream))
                    await w.WriteAsync(report);
            }
            Feedback.Classes.Set("error", false);
            Feedback.Classes.Set("success", true);
            Feedback.Text = "Report saved.";
        }
        catch
        {
            // Any failure while picking, opening or writing ends up here and switches the feedback
            // to the error style.
            Feedback.Classes.Set("success", false);
            Feedback.Classes.Set("error", true);
            Feedback.Text = "Could not save the report. Choose another location.";
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}

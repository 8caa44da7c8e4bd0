using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Services.Desktop;

namespace JobTracker.Client.Avalonia.Windows;

/// <summary>
/// About dialog: brand wordmark, version + build stamp, OK.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        // Text is set in code after InitializeComponent, because AppVersionText only exists once
        // the XAML is loaded.
        AppVersionText.Text = $"Version {DesktopBuild.Version} · build {DesktopBuild.Build}";
    }

    /// <summary>
    /// OK only closes the dialog; nothing is returned to the owner.
    /// </summary>
    private void OnOkClicked(object? sender, RoutedEventArgs e) => Close();
}

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class QuickJobEditorView : UserControl
{
    public QuickJobEditorView()
    {
        InitializeComponent();
        // Focus waits for Loaded, because a control not yet in the visual tree cannot take focus.
        Loaded += (_, _) => CaptureNotes.Focus();
    }
}

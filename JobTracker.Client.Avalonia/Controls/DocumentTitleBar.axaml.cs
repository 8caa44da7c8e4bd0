/*
 * A title bar control whose constructor only loads its markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Controls;

public partial class DocumentTitleBar : UserControl
{
    public DocumentTitleBar() => InitializeComponent();
}

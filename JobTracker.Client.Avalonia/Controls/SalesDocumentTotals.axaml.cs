/*
 * Avalonia user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace JobTracker.Client.Avalonia.Controls;

public partial class SalesDocumentTotals : UserControl
{
    public SalesDocumentTotals()
    {
        InitializeComponent();
    }
}

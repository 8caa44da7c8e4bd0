/*
 * Builds the customer editor window's layout by loading its XAML markup into the window through
 * the overridden component-initialization hook.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using CyvaTia.UI.Avalonia.AddressPicker;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Core.Services.Dialogs;
using JobTracker.Client.Avalonia.ViewModels.Customers;
using JobTracker.Shared.Contracts.Payloads.Customer;
using JobTracker.Shared.Critera;
using JvJobs = JobTracker.Client.Avalonia.Windows.JobsWindow;

namespace JobTracker.Client.Avalonia.Windows.Customers
{
    public partial class CustomerEditorWindow : DraftDocumentWindow
    {
        /// <summary>
        /// AvaloniaXamlLoader.Load(this) applies the markup tied to this class to this instance, so
        /// controls and bindings declared in that markup exist only after this runs.
        /// </summary>
        protected override void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

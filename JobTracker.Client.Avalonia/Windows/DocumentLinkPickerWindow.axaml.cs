/*
 * Shows a modal picker that hosts a job, quote or invoice list, or a plain list of quote links,
 * above a Cancel/Link footer, and closes with the chosen record or with no result. The three async
 * Choose methods build a view model and list view, then pass them to PickAsync. PickAsync wires up
 * the shared _choose delegate, keeps the Link button enabled only while a selection exists, and
 * awaits the dialog. ForCompletionQuotes builds its own list and returns the window unshown, for
 * the caller to display.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Views.Invoices;
using JobTracker.Client.Avalonia.Views.Jobs;
using JobTracker.Client.Avalonia.Views.Quotes;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Enums.Accounts;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Quotes;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows;

/// <summary>
/// A picker that hosts the chosen list view above a footer with Cancel/Link.
/// Closes with the chosen record, null on cancel.
/// </summary>
public partial class DocumentLinkPickerWindow : Window
{
    /// <summary>
    /// Set by PickAsync or ForCompletionQuotes; it closes the window with the current selection, or
    /// does nothing when there is none. Until it is set, Link and activation have no effect.
    /// </summary>
    private Action? _choose;

    public DocumentLinkPickerWindow()
    {
        InitializeComponent();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void OnLink(object? sender, RoutedEventArgs e) => _choose?.Invoke();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The base handler runs first, so the window stays open if an earlier handler already
        // consumed Escape. Otherwise Escape acts like Cancel and closes with no result.
        if (!e.Handled && e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    /// <summary>
    /// Hosts the related-jobs view as a picker, resolved the way the desktop resolves its
    /// own views (AppBootstrapper.Services).
    /// </summary>
    internal static Task<JobDto?> ChooseJobAsync(
        Window owner,
        Guid org,
        Guid? quoteId = null,
        Guid? invoiceId = null)
    {
        // The view model is built here from services in the shared container, with the org and
        // optional source ids passed through unchanged.
        var services = AppBootstrapper.Services;
        var model = new RelatedJobsListViewModel(
            services.GetRequiredService<IJobsClientService>(),
            services.GetRequiredService<OrganizationSessionStore>(),
            org,
            quoteId,
            invoiceId,
            true
        );
        var list = new RelatedJobsView();
        list.ConfigurePicker(model);
        // A row counts as chosen only while model.CanSelect is true. The list's Picked event
        // chooses it the same way the Link button does.
        return PickAsync(
            owner,
            "job",
            list,
            model,
            () => model.CanSelect ? model.Selected?.Job : null,
            action => list.Picked += action
        );
    }

    /// <summary>
    /// The link-existing quote picker: hosts QuoteListView as a picker, resolved the way the
    /// desktop resolves its own views (AppBootstrapper.Services). When a source job or invoice
    /// is given, QuoteListViewModel.ExcludeLinked is set; the list refreshes once loaded.
    /// </summary>
    internal static Task<QuoteSummaryDto?> ChooseQuoteAsync(
        Window owner,
        JobDto? job = null,
        Guid? invoiceId = null
    )
    {
        var model =
            AppBootstrapper.Services.GetRequiredService<QuoteListViewModel>();
        model.SourceJob = job;
        model.SourceInvoiceId = invoiceId;
        // Linked quotes are hidden only when a source job or invoice is given; with neither, the
        // whole list is shown.
        model.ExcludeLinked = job is not null || invoiceId is not null;
        var list = new QuoteListView { DataContext = model };
        list.UseAsPicker();
        // Data is fetched once the view is in the visual tree, not at construction, and again on
        // every later Loaded event.
        list.Loaded += async (_, _) => await model.RefreshAsync();
        return PickAsync(
            owner,
            "quote",
            list,
            model,
            () => model.CanSelect ? model.Selected : null,
            action => list.OpenRequested += action
        );
    }

    /// <summary>
    /// The link-existing invoice picker: hosts InvoicesView configured as a picker for the
    /// given source, resolved the way the desktop resolves its own views
    /// (AppBootstrapper.Services).
    /// </summary>
    internal static Task<InvoiceSummaryDto?> ChooseInvoiceAsync(
        Window owner,
        InvoiceSource source)
    {
        var model =
            AppBootstrapper.Services.GetRequiredService<InvoiceListViewModel>();
        var list = new InvoicesView();
        list.ConfigurePicker(model, source);
        return PickAsync(
            owner,
            "invoice",
            list,
            model,
            () => model.HasSelection ? model.Selected : null,
            action => list.Picked += action
        );
    }

    /// <summary>
    /// Lists the completed invoice links in a plain list so one can be chosen to invoice.
    /// Closes with the chosen <see cref="InvoiceLinkDto"/>.
    /// </summary>
    public static DocumentLinkPickerWindow ForCompletionQuotes(
        IEnumerable<InvoiceLinkDto> links)
    {
        // The window is returned unshown; closing it through _choose gives the chosen
        // InvoiceLinkDto as the dialog result.
        var window = new DocumentLinkPickerWindow
        {
            Title = "Choose a quote to invoice",
            MinWidth = 360,
            MinHeight = 230,
            Width = 510,
            Height = 320,
        };

        RememberedWindow.SetKind(window, null);
        // Only links of kind Quote are offered. If there are none, SelectedIndex becomes -1 and
        // Link starts disabled.
        var items = links
            .Where(link => link.Kind == InvoiceLinkKind.Quote)
            .ToArray();
        var list = new ListBox
        {
            ItemsSource = items,
            SelectedIndex = items.Length > 0 ? 0 : -1,
            ItemTemplate = new FuncDataTemplate<InvoiceLinkDto>((link, _) => new TextBlock
            {
                Text = link?.Label,
                TextWrapping = TextWrapping.Wrap,
            }),
        };
        var content = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 12,
        };
        content.Children.Add(
            new TextBlock
            {
                Text = "These charges need separate invoices. Choose a quote to review.",
                TextWrapping = TextWrapping.Wrap,
            }
        );
        // The prompt sits in the Auto row and the list fills the remaining star row.
        Grid.SetRow(list, 1);
        content.Children.Add(list);
        window.Directory.Content = content;
        window.LinkButton.Content = "Use selected quote";
        // Link is enabled only while an item is selected, now and after every selection change.
        window.LinkButton.IsEnabled = list.SelectedItem is not null;
        list.SelectionChanged += (_, _) =>
            window.LinkButton.IsEnabled = list.SelectedItem is not null;
        window._choose = () =>
        {
            if (list.SelectedItem is InvoiceLinkDto link)
            {
                window.Close(link);
            }
        };
        // Enter chooses the selected item and is marked handled so it goes no further.
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                window._choose();
            }
        };
        return window;
    }

    private static async Task<T?> PickAsync<T>(
        Window owner,
        string noun,
        Control content,
        INotifyPropertyChanged model,
        Func<T?> selected,
        Action<Action<T>> activate) where T : class
    {
        var window = new DocumentLinkPickerWindow
        {
            Title = $"Link existing {noun}",
        };

        window.Directory.Content = content;
        window.LinkButton.Content = $"Link {noun}";
        // The selection is read when the delegate runs, not when it is created, so a null choice
        // leaves the window open.
        window._choose = () =>
        {
            if (selected() is { } choice)
            {
                window.Close(choice);
            }
        };
        // The activation event's own item is ignored and the selection is read again, so
        // activation uses the same gating as the Link button.
        activate(_ => window._choose());
        // The initial state is set here because no PropertyChanged may arrive before the user
        // acts.
        window.LinkButton.IsEnabled = selected() is not null;
        model.PropertyChanged += OnPropertyChanged;
        try
        {
            return await window.ShowRememberedDialogAsync<T>(owner);
        }
        finally
        {
            // Runs even if the dialog throws, so the model stops updating this window's button
            // once the dialog ends.
            model.PropertyChanged -= OnPropertyChanged;
        }

        void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change triggers a new check, whatever its name, for example when
            // CanSelect or the selection changes.
            window.LinkButton.IsEnabled = selected() is not null;
        }
    }
}

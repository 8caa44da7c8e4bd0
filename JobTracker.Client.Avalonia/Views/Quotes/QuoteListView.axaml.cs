/*
 * Code-behind for a quote grid that keeps column order, visibility, widths and sort in the view
 * model's Layout and turns user gestures into events for the host. The constructor tags the
 * markup's columns, adds timestamp columns and wires layout callbacks back to the model, and the
 * grid is reapplied whenever Layout changes. Double-click, Enter, the Open button and the row menu
 * can raise OpenRequested with a row, while the link buttons only raise LinkRequested or
 * UnlinkRequested.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows.Printing;
using JobTracker.Client.Avalonia.Windows.Quotes;
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Quotes;
using CommunityToolkit.Mvvm.Input;

namespace JobTracker.Client.Avalonia.Views.Quotes;

public partial class QuoteListView : UserControl
{
    private readonly WorkspaceGridLayout<QuoteListColumn> _layout;
    QuoteListViewModel? Model => DataContext as QuoteListViewModel;
    public event Action<QuoteSummaryDto>? OpenRequested;

    public QuoteListView()
    {
        InitializeComponent();
        // Pairs the first seven columns declared in markup, by position, with a column key and the
        // DTO property to sort by; e.g. the fifth column gets key Revision and sorts by Version,
        // so the markup columns must stay in this order.
        foreach (var (column, key, binding) in new[] { (QuoteListColumn.Quote,"QuoteReference"),(QuoteListColumn.Title,"Title"),(QuoteListColumn.Recipient,"RecipientName"),(QuoteListColumn.Status,"Status"),(QuoteListColumn.Revision,"Version"),(QuoteListColumn.Currency,"CurrencyCode"),(QuoteListColumn.Total,"Total") }.Select((item,index)=>(QuoteGrid.Columns[index],item.Item1,item.Item2)))
        {
            column.Tag = key;
            column.SortMemberPath = binding;
        }
        QuoteGrid.Columns.Add(GridColumns.Text<QuoteSummaryDto>(QuoteListColumn.Created,"Created","CreatedUtc",180,new FuncValueConverter<DateTime,string>(JobDateTimeText.LocalTimestamp)));
        QuoteGrid.Columns.Add(GridColumns.Text<QuoteSummaryDto>(QuoteListColumn.Updated,"Updated","UpdatedUtc",180,new FuncValueConverter<DateTime,string>(JobDateTimeText.LocalTimestamp)));
        // ExpiresUtc is nullable, so a quote without an expiry shows "-" instead of a timestamp.
        QuoteGrid.Columns.Add(GridColumns.Text<QuoteSummaryDto>(QuoteListColumn.Expires,"Expires","ExpiresUtc",180,new FuncValueConverter<DateTime?,string>(value=>value.HasValue?JobDateTimeText.LocalTimestamp(value.Value):"-")));
        // Sorting, reordering and resizing are forwarded to the model; each callback does nothing
        // while the DataContext is not a QuoteListViewModel.
        _layout=QuoteGrid.ConfigureLayout<QuoteListColumn>(Label,key=>Model?.SortBy(key),order=>Model?.SetColumnOrder(order),widths=>Model?.SetColumnWidths(widths),HeaderMenu,item=>RowMenu(item));
        QuoteGrid.ObserveLayout<QuoteListViewModel>(ApplyLayout,nameof(QuoteListViewModel.Layout));
    }

    public event Action? LinkRequested, UnlinkRequested;
    public void UseAsPicker() => Toolbar.IsVisible=false;
    public void SetLinkActions(bool show,bool canLink,bool canUnlink,bool showCreate,string? description=null)
    {
        LinkActions.IsVisible=show;LinkButton.IsEnabled=canLink;UnlinkButton.IsEnabled=canUnlink;CreateButton.IsVisible=showCreate;
        // A null description hides the label instead of showing empty text.
        LinkDescription.Text=description;LinkDescription.IsVisible=description!=null;
    }
    void OnOpen(object? sender,RoutedEventArgs e)=>OpenSelected();
    async void OnPreview(object? sender,RoutedEventArgs e)=>await PreviewSelectedAsync();
    void OnLink(object? sender,RoutedEventArgs e)=>LinkRequested?.Invoke();
    void OnUnlink(object? sender,RoutedEventArgs e)=>UnlinkRequested?.Invoke();

    /// <summary>
    /// Only Updated gets a custom header; every other column is labelled with its enum name.
    /// </summary>
    static string Label(QuoteListColumn key)=>key==QuoteListColumn.Updated?"Last updated":key.ToString();
    void ApplyLayout(QuoteListViewModel model){var layout=model.Layout;_layout.Apply(layout.GetColumnOrder(),layout.VisibleColumns,layout.ColumnWidths,layout.SortBy,layout.SortDescending,true);}
    ContextMenu? HeaderMenu()=>Model is not{} model?null:GridContextMenus.Columns<QuoteListColumn>(Label,()=>model.Layout.VisibleColumns,model.SetColumnVisible,model.ResetLayoutCommand,model.ResetColumnWidthsCommand);
    ContextMenu? RowMenu(object? item)
    {
        if(item is not QuoteSummaryDto row||Model is not{} model)return null;
        // Selecting the right-clicked row first lets the Preview item act on that row, because
        // PreviewSelectedAsync reads Selected.
        model.Selected=row;
        // When ExcludeLinked is set, the same OpenRequested event is raised but labelled as
        // linking, and preview is not offered.
        var menu=new ContextMenu{Items={new MenuItem{Header=model.ExcludeLinked?"Link quote":"Open quote",Command=new RelayCommand(()=>OpenRequested?.Invoke(row))}}};
        if(!model.ExcludeLinked&&model.CanPrintSelected)menu.Items.Add(new MenuItem{Header="Preview / PDF",Command=new AsyncRelayCommand(PreviewSelectedAsync)});
        return menu;
    }
    public async System.Threading.Tasks.Task PreviewSelectedAsync()
    {
        // Returns without feedback when nothing printable is selected or the view is not hosted in
        // a Window, since the dialog needs an owner window.
        if(Model is not {CanPrintSelected:true,Selected:{} selected} model||TopLevel.GetTopLevel(this) is not Window parent)return;
        // A failure creating or showing the window is reported through ErrorMessage instead of
        // escaping to the async void OnPreview handler.
        try{using var window=QuoteDocumentWindow.Create(selected.OrganizationId,selected.QuoteId,null);await window.ShowRememberedDialogAsync(parent);}catch{model.ErrorMessage="The quote preview could not be opened.";}
    }
    void OpenSelected(){if(DataContext is QuoteListViewModel{Selected:{} row})OpenRequested?.Invoke(row);}
    /// <summary>
    /// Only a left-button double-click on a quote row opens it; the press is marked handled and the
    /// row becomes Selected before OpenRequested is raised.
    /// </summary>
    void OnCellPressed(object? sender,DataGridCellPointerPressedEventArgs e){if(e.PointerPressedEventArgs.ClickCount==2&&e.PointerPressedEventArgs.GetCurrentPoint(e.Cell).Properties.IsLeftButtonPressed&&e.Row.DataContext is QuoteSummaryDto row){e.PointerPressedEventArgs.Handled=true;if(Model!=null)Model.Selected=row;OpenRequested?.Invoke(row);}}
    /// <summary>
    /// Enter is consumed even when no row is selected, in which case nothing opens.
    /// </summary>
    void OnKeyDown(object? sender,KeyEventArgs e){if(e.Key!=Key.Enter)return;e.Handled=true;OpenSelected();}
}

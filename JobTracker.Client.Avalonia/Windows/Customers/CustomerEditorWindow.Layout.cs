/*
 * Builds the whole customer editor window in code: a title bar, a header of status and warnings,
 * five tabs, a job-update preview panel and a footer of actions, stacked in one five-row grid.
 * Almost every control binds by path to the view model set as DataContext, so text, visibility and
 * enablement follow that model while the layout built here stays fixed. Controls that other code
 * needs later are registered in one NameScope, which is passed through the tab and footer
 * builders. The window attaches and completes that scope only after every builder has run. The
 * private properties at the top find those controls by their own member names, so each property
 * name must match its registered name exactly.
 */
using JobTracker.Shared.DTOs.Addresses;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.Enums.Accounts;
using JobTracker.Shared.Limits;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Views.Addresses;
using JobTracker.Client.Avalonia.Views.Customers;
using JobTracker.Client.Avalonia.Views.Quotes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace JobTracker.Client.Avalonia.Windows.Customers;

public partial class CustomerEditorWindow : DraftDocumentWindow
{
    // The controls the tab builders register by name, looked up as markup-generated fields would be.
    private WorkspaceDataGrid LinkedJobsGrid => Named<WorkspaceDataGrid>();
    private RelatedQuotesView QuotesSection => Named<RelatedQuotesView>();
    private AddressEditorView PostalAddressView => Named<AddressEditorView>();
    private AddressEditorView StreetAddressView => Named<AddressEditorView>();
    private CustomerSearchView ContactsView => Named<CustomerSearchView>();
    private CustomerSearchView ContactForView => Named<CustomerSearchView>();
    private TabControl DocumentTabs => Named<TabControl>();

    /// <summary>
    /// CallerMemberName fills name with the calling property's name, so LinkedJobsGrid looks up
    /// "LinkedJobsGrid". The scope exists only after InitializeComponent has attached it, so
    /// calling one of these properties earlier fails instead of returning a control.
    /// </summary>
    private T Named<T>([System.Runtime.CompilerServices.CallerMemberName] string name = "") where T : Control
        => NameScope.GetNameScope(this)!.Find<T>(name)!;

    /// <summary>
    /// Used on its own, the window has no DataContext, so every path binding built during
    /// InitializeComponent stays unresolved until one is assigned.
    /// </summary>
    public CustomerEditorWindow()
    {
        InitializeComponent();
        this.ConfigureGlobalBusinessShortcuts();
    }

    /// <summary>
    /// Chaining to this() builds the controls first, which FindControl needs because it searches
    /// the name scope that InitializeComponent attaches. Both address views get their sub-models
    /// here directly, by the names registered in BuildDetailsTab, on top of the DataContext
    /// bindings set on them there.
    /// </summary>
    public CustomerEditorWindow(CustomerEditorViewModel viewModel) : this()
    {
        DataContext = viewModel;
        this.FindControl<AddressEditorView>("PostalAddressView")!.DataContext = viewModel.PostalAddress;
        this.FindControl<AddressEditorView>("StreetAddressView")!.DataContext = viewModel.StreetAddress;
    }

    /// <summary>
    /// Row heights 40,Auto,*,Auto,Auto give the title bar a fixed 40 pixels and let the tabs in row
    /// 2 take all remaining height, while the header, preview and footer size to their content. The
    /// title bar sets no row, so it sits in row 0, and each builder places itself. SetNameScope and
    /// Complete run last, after every builder has registered its controls, so later lookups see
    /// every name.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        this.Bind(WindowFormHints.RequiredProperty, new Binding("IsEditing"));
        Classes.Add("document-window");
        RememberedWindow.SetKind(this, DesktopWindowKind.Customer);
        this.Bind(TitleProperty, new Binding("WindowTitle"));
        Width = 1040;
        BindResource(this, HeightProperty, "AppEditorHeight");
        MinWidth = 860;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        BindResource(this, BackgroundProperty, "AppWindowBackgroundBrush");

        var layout = new Grid { RowDefinitions = new RowDefinitions("40,Auto,*,Auto,Auto") };
        Content = layout;
        layout.Children.Add(new DocumentTitleBar());
        layout.Children.Add(BuildHeaderPanel());
        layout.Children.Add(BuildDocumentTabs(nameScope));
        layout.Children.Add(BuildUpdatePreviewPanel());
        layout.Children.Add(BuildFooter(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Static because it only creates controls and bindings, and every value shown comes from the
    /// DataContext the window receives later. Its parts stack top to bottom in a column with
    /// 6-pixel gaps.
    /// </summary>
    private static StackPanel BuildHeaderPanel()
    {
        var header = new StackPanel { Margin = new Thickness(24, 16, 24, 14), Spacing = 6 };
        Grid.SetRow(header, 1);

        // "*,Auto" gives the title all the width left over after the status text, which keeps its
        // natural width in the right-hand column.
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = new TextBlock();
        title.Classes.Add("page-title");
        title.Bind(TextBlock.TextProperty, new Binding("EditorTitle"));
        titleRow.Children.Add(title);
        var status = new TextBlock();
        Grid.SetColumn(status, 1);
        status.Bind(TextBlock.TextProperty, new Binding("StatusDisplay"));
        status.Classes.Add("secondary");
        status.VerticalAlignment = VerticalAlignment.Center;
        titleRow.Children.Add(status);
        header.Children.Add(titleRow);

        // The 2-pixel indeterminate bar appears only while IsBusy is true.
        var busyBar = new ProgressBar { Height = 2, IsIndeterminate = true };
        busyBar.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
        header.Children.Add(busyBar);

        // The error and success messages are separate controls that differ only in their error and
        // success style classes and the model text each one binds.
        var errorMessage = new FeedbackMessage();
        errorMessage.Classes.Add("form-message");
        errorMessage.Classes.Add("error");
        errorMessage.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        header.Children.Add(errorMessage);

        var statusMessage = new FeedbackMessage();
        statusMessage.Classes.Add("form-message");
        statusMessage.Classes.Add("success");
        statusMessage.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        header.Children.Add(statusMessage);

        // Shown only for a merged customer. The button passes MergedIntoCustomerId as its command
        // parameter, so OpenRelatedCustomerCommand receives the id of the customer that was kept
        // rather than this one.
        var mergedPanel = new StackPanel { Spacing = 6 };
        mergedPanel.Bind(Visual.IsVisibleProperty, new Binding("IsMerged"));
        var mergeMessage = new TextBlock();
        mergeMessage.Bind(TextBlock.TextProperty, new Binding("MergeMessage"));
        mergeMessage.TextWrapping = TextWrapping.Wrap;
        mergeMessage.Classes.Add("muted");
        mergedPanel.Children.Add(mergeMessage);
        var openKept = ActionButton("secondary", "Open customer kept");
        openKept.Bind(Button.CommandProperty, new Binding("OpenRelatedCustomerCommand"));
        openKept.Bind(Button.CommandParameterProperty, new Binding("MergedIntoCustomerId"));
        openKept.HorizontalAlignment = HorizontalAlignment.Left;
        mergedPanel.Children.Add(openKept);
        header.Children.Add(mergedPanel);

        // The notice text is fixed, and only its visibility follows HasRemoteChanges, the same
        // flag that shows the footer's Use latest button.
        var remoteChanges = new TextBlock
        {
            Text = "This customer changed elsewhere. Your edits are still here. Cancel edits to use the latest saved version.",
            TextWrapping = TextWrapping.Wrap
        };
        remoteChanges.Bind(Visual.IsVisibleProperty, new Binding("HasRemoteChanges"));
        header.Children.Add(remoteChanges);

        return header;
    }

    /// <summary>
    /// An instance method because the contacts and history builders it calls are instance methods.
    /// Tabs are added in display order: Details, Contacts, Jobs, Quotes, History. Registering the
    /// control as "DocumentTabs" is what lets the DocumentTabs property find it.
    /// </summary>
    private TabControl BuildDocumentTabs(NameScope nameScope)
    {
        var tabs = new TabControl { Name = "DocumentTabs" };
        nameScope.Register("DocumentTabs", tabs);
        Grid.SetRow(tabs, 2);
        tabs.Margin = new Thickness(24, 0, 24, 16);

        tabs.Items.Add(BuildDetailsTab(nameScope));
        tabs.Items.Add(BuildContactsTab(nameScope));
        tabs.Items.Add(BuildJobsTab(nameScope));
        tabs.Items.Add(BuildQuotesTab(nameScope));
        tabs.Items.Add(BuildHistoryTab());

        return tabs;
    }

    /// <summary>
    /// Lays out a two-column grid. Row 0 holds the contact fields on the left and the two address
    /// editors on the right, and row 1 holds the notes, spanning both columns. Text inputs come
    /// from EditorTextBox, so each one is capped at its CustomerLimits length and becomes read-only
    /// whenever CanEdit is false.
    /// </summary>
    private static TabItem BuildDetailsTab(NameScope nameScope)
    {
        var fields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 20
        };
        BindResource(fields, Grid.RowSpacingProperty, "AppSectionGap");

        var leftColumn = new StackPanel { Spacing = 12 };
        leftColumn.Children.Add(FieldGroup("Customer name *", EditorTextBox("Name", CustomerLimits.Name)));

        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 };
        nameRow.Children.Add(FieldGroup("Primary contact first name", EditorTextBox("PrimaryFirstName", CustomerLimits.Name)));
        var lastName = FieldGroup("Primary contact last name", EditorTextBox("PrimaryLastName", CustomerLimits.Name));
        Grid.SetColumn(lastName, 1);
        nameRow.Children.Add(lastName);
        leftColumn.Children.Add(nameRow);

        var phoneRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 };
        phoneRow.Children.Add(FieldGroup("Phone", EditorTextBox("Phone", CustomerLimits.Phone)));
        var mobile = FieldGroup("Mobile", EditorTextBox("Mobile", CustomerLimits.Phone));
        Grid.SetColumn(mobile, 1);
        phoneRow.Children.Add(mobile);
        leftColumn.Children.Add(phoneRow);

        // The email field takes its editing state from two flags, IsEditing and CanEdit, instead
        // of the single read-only binding the text boxes use.
        var email = new EmailAddressField();
        email.Bind(EmailAddressField.AddressProperty, new Binding("Email"));
        email.Bind(EmailAddressField.IsEditingProperty, new Binding("IsEditing"));
        email.Bind(EmailAddressField.IsEditableProperty, new Binding("CanEdit"));
        leftColumn.Children.Add(FieldGroup("Email", email));

        leftColumn.Children.Add(FieldGroup("Website", EditorTextBox("Website", CustomerLimits.Website)));

        // The tooltip sits on the whole caption-and-box group, so hovering over either part shows
        // it.
        var accountReference = FieldGroup("Account reference", EditorTextBox("AccountReference", CustomerLimits.AccountReference));
        ToolTip.SetTip(accountReference, "An optional customer code, such as CUST-001.");
        leftColumn.Children.Add(accountReference);
        fields.Children.Add(leftColumn);

        var rightColumn = new StackPanel { Spacing = 16 };
        Grid.SetColumn(rightColumn, 1);
        // Each address editor gets its own sub-model through a DataContext binding. The registered
        // name is what the constructor and the PostalAddressView and StreetAddressView properties
        // look up.
        var postalAddress = new AddressEditorView { Name = "PostalAddressView" };
        nameScope.Register("PostalAddressView", postalAddress);
        postalAddress.Bind(DataContextProperty, new Binding("PostalAddress"));
        rightColumn.Children.Add(FieldGroup("Postal address", postalAddress));
        var streetAddress = new AddressEditorView { Name = "StreetAddressView" };
        nameScope.Register("StreetAddressView", streetAddress);
        streetAddress.Bind(DataContextProperty, new Binding("StreetAddress"));
        rightColumn.Children.Add(FieldGroup("Street address", streetAddress));
        fields.Children.Add(rightColumn);

        // The Auto,* rows put the caption above the notes box. The box has a fixed 110-pixel
        // height, wraps its text, accepts Enter as a new line and scrolls vertically once the text
        // outgrows it.
        var notesArea = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 5 };
        Grid.SetRow(notesArea, 1);
        Grid.SetColumnSpan(notesArea, 2);
        notesArea.Children.Add(CaptionLabel("Notes"));
        var notes = new TextBox();
        Grid.SetRow(notes, 1);
        notes.Classes.Add("job-value");
        notes.Classes.Add("multiline");
        notes.Bind(TextBox.TextProperty, new Binding("Notes"));
        notes.AcceptsReturn = true;
        notes.TextWrapping = TextWrapping.Wrap;
        notes.Height = 110;
        notes.MaxLength = CustomerLimits.Notes;
        notes.Bind(TextBox.IsReadOnlyProperty, new Binding("!CanEdit"));
        ScrollViewer.SetVerticalScrollBarVisibility(notes, ScrollBarVisibility.Auto);
        notesArea.Children.Add(notes);
        fields.Children.Add(notesArea);

        // Horizontal scrolling is disabled, so the star columns shrink with the window instead of
        // growing past it, and only vertical overflow scrolls.
        var content = new StackPanel { Spacing = 16, Margin = new Thickness(0, 16, 0, 0) };
        content.Children.Add(fields);

        return new TabItem
        {
            Header = "Details",
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content
            }
        };
    }

    /// <summary>
    /// The whole tab stays disabled until IsSaved is true. The left column lists this customer's
    /// contacts with their actions, and the right column lists the customers this one is a contact
    /// for.
    /// </summary>
    private TabItem BuildContactsTab(NameScope nameScope)
    {
        var tab = new TabItem { Header = "Contacts" };
        tab.Bind(InputElement.IsEnabledProperty, new Binding("IsSaved"));

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("*,Auto"),
            ColumnSpacing = 20,
            Margin = new Thickness(0, 16, 0, 0)
        };
        tab.Content = layout;

        var contactsArea = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12 };
        contactsArea.Children.Add(SectionTitle("Contacts for this customer"));
        var contacts = new CustomerSearchView { Name = "ContactsView" };
        nameScope.Register("ContactsView", contacts);
        Grid.SetRow(contacts, 1);
        contacts.Bind(DataContextProperty, new Binding("Contacts"));
        contactsArea.Children.Add(contacts);

        // Avalonia enables a child only when its parents are enabled too. So Create contact needs
        // both CanManageContacts and CanCreateContact, and Remove link needs CanManageContacts
        // plus a selection in Contacts. These buttons run Click handlers in code-behind, not
        // commands. The 8-pixel right and bottom margins keep the gaps when the WrapPanel breaks
        // onto a new line.
        var contactActions = new WrapPanel { Orientation = Orientation.Horizontal };
        Grid.SetRow(contactActions, 2);
        contactActions.Bind(InputElement.IsEnabledProperty, new Binding("CanManageContacts"));
        var linkExisting = ActionButton("secondary", "Link existing");
        linkExisting.Click += OnAddContact;
        linkExisting.Margin = new Thickness(0, 0, 8, 8);
        contactActions.Children.Add(linkExisting);
        var createContact = ActionButton("secondary", "Create contact");
        createContact.Click += OnCreateContact;
        createContact.Bind(InputElement.IsEnabledProperty, new Binding("CanCreateContact"));
        createContact.Margin = new Thickness(0, 0, 8, 8);
        contactActions.Children.Add(createContact);
        var removeLink = ActionButton("secondary", "Remove link");
        removeLink.Click += OnRemoveContact;
        removeLink.Bind(InputElement.IsEnabledProperty, new Binding("Contacts.HasSelection"));
        removeLink.Margin = new Thickness(0, 0, 8, 8);
        contactActions.Children.Add(removeLink);
        contactsArea.Children.Add(contactActions);
        layout.Children.Add(contactsArea);

        // The fixed 40-pixel third row holds no child and leaves blank space under the list.
        var contactForArea = new Grid { RowDefinitions = new RowDefinitions("Auto,*,40"), RowSpacing = 12 };
        Grid.SetColumn(contactForArea, 1);
        contactForArea.Children.Add(SectionTitle("Contact for"));
        var contactFor = new CustomerSearchView { Name = "ContactForView" };
        nameScope.Register("ContactForView", contactFor);
        Grid.SetRow(contactFor, 1);
        contactFor.Bind(DataContextProperty, new Binding("ContactFor"));
        contactForArea.Children.Add(contactFor);
        layout.Children.Add(contactForArea);

        // "!!" negates twice to turn the text length into a boolean: a length of 0 gives false and
        // hides the block, while a length of 25 gives true and shows it. The block spans both
        // columns under the lists, and the SelectableTextBlock lets its text be selected and
        // copied.
        var xeroDetails = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(xeroDetails, 1);
        Grid.SetColumnSpan(xeroDetails, 2);
        xeroDetails.Bind(Visual.IsVisibleProperty, new Binding("!!XeroContactInfo.Length"));
        xeroDetails.Children.Add(SectionTitle("Additional Xero contact details"));
        var xeroInfo = new SelectableTextBlock();
        xeroInfo.Bind(TextBlock.TextProperty, new Binding("XeroContactInfo"));
        xeroInfo.TextWrapping = TextWrapping.Wrap;
        xeroDetails.Children.Add(xeroInfo);
        layout.Children.Add(xeroDetails);

        return tab;
    }

    /// <summary>
    /// Enabled only when IsSaved is true, and hidden unless CanViewJobs is true.
    /// </summary>
    private static TabItem BuildJobsTab(NameScope nameScope)
    {
        var tab = new TabItem { Header = "Jobs" };
        tab.Bind(InputElement.IsEnabledProperty, new Binding("IsSaved"));
        tab.Bind(Visual.IsVisibleProperty, new Binding("CanViewJobs"));

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        BindResource(layout, Grid.RowSpacingProperty, "AppGap");
        layout.Margin = new Thickness(0, 16, 0, 0);
        tab.Content = layout;

        // Open job acts through OpenSelectedJobCommand, and the grid below binds its selection to
        // SelectedJob on the same model.
        var toolbar = new DocumentListToolbar();
        var openJob = ActionButton("secondary", "Open job");
        openJob.Classes.Add("offline-safe");
        openJob.Bind(Button.CommandProperty, new Binding("OpenSelectedJobCommand"));
        toolbar.DocumentActions = openJob;
        layout.Children.Add(toolbar);

        // Registered as LinkedJobsGrid for the property of that name. Fixed columns take their
        // pixels first, and the star columns share the rest 2:1. At 1000 pixels wide, Date and
        // Status use 355, leaving 645, so Title gets 430 and Customer 215, each held at or above
        // its MinWidth. Each column's Tag marks it with a DirectoryColumn value.
        var jobsGrid = new WorkspaceDataGrid { Name = "LinkedJobsGrid" };
        Grid.SetRow(jobsGrid, 1);
        nameScope.Register("LinkedJobsGrid", jobsGrid);
        jobsGrid.Classes.Add("document-list");
        jobsGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("LinkedJobs"));
        jobsGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedJob"));
        jobsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Date",
            Tag = DirectoryColumn.Date,
            Binding = new Binding("TimingDisplay"),
            Width = new DataGridLength(200)
        });
        jobsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Title",
            Tag = DirectoryColumn.Title,
            Binding = new Binding("Title"),
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            MinWidth = 140
        });
        jobsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Customer",
            Tag = DirectoryColumn.Customer,
            Binding = new Binding("ContactName"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 130
        });
        jobsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Status",
            Tag = DirectoryColumn.Status,
            Binding = new Binding("StateDisplay"),
            Width = new DataGridLength(155)
        });
        layout.Children.Add(jobsGrid);

        // Previous relies on its command alone, while Next is also disabled when HasMoreJobs is
        // false. The middle star column centres the page text between the two buttons.
        var paging = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetRow(paging, 2);
        var previous = ActionButton("secondary", "Previous");
        previous.Bind(Button.CommandProperty, new Binding("PreviousJobsCommand"));
        paging.Children.Add(previous);
        var pageDisplay = new TextBlock();
        Grid.SetColumn(pageDisplay, 1);
        pageDisplay.Bind(TextBlock.TextProperty, new Binding("JobsPageDisplay"));
        pageDisplay.Classes.Add("muted");
        pageDisplay.HorizontalAlignment = HorizontalAlignment.Center;
        pageDisplay.VerticalAlignment = VerticalAlignment.Center;
        paging.Children.Add(pageDisplay);
        var next = ActionButton("secondary", "Next");
        Grid.SetColumn(next, 2);
        next.Bind(Button.CommandProperty, new Binding("NextJobsCommand"));
        next.Bind(InputElement.IsEnabledProperty, new Binding("HasMoreJobs"));
        paging.Children.Add(next);
        layout.Children.Add(paging);

        return tab;
    }

    /// <summary>
    /// Unlike the Contacts, Jobs and History tabs, this one is not gated on IsSaved and is only
    /// hidden when CanViewQuotes is false. The quotes view gets no DataContext binding here, so it
    /// inherits the window's unless code sets one through the QuotesSection property.
    /// </summary>
    private static TabItem BuildQuotesTab(NameScope nameScope)
    {
        var tab = new TabItem { Header = "Quotes" };
        tab.Bind(Visual.IsVisibleProperty, new Binding("CanViewQuotes"));
        var quotes = new RelatedQuotesView { Name = "QuotesSection" };
        nameScope.Register("QuotesSection", quotes);
        tab.Content = quotes;
        return tab;
    }

    /// <summary>
    /// Each CustomerActivityItemViewModel in History is rendered through BuildHistoryEntry, and
    /// FuncDataTemplate&lt;T&gt; matches only items of that type. The list scrolls within the star
    /// row while the pager stays pinned in the Auto row below it, with Next also gated by
    /// HasMoreHistory.
    /// </summary>
    private TabItem BuildHistoryTab()
    {
        var tab = new TabItem { Header = "History" };
        tab.Bind(InputElement.IsEnabledProperty, new Binding("IsSaved"));

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 12,
            Margin = new Thickness(0, 16, 0, 0)
        };
        tab.Content = layout;

        var history = new ItemsControl();
        history.Bind(ItemsControl.ItemsSourceProperty, new Binding("History"));
        history.ItemTemplate = new FuncDataTemplate<CustomerActivityItemViewModel>((_, _) => BuildHistoryEntry());
        layout.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = history
        });

        var paging = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12
        };
        Grid.SetRow(paging, 1);
        var previous = ActionButton("secondary", "Previous");
        previous.Bind(Button.CommandProperty, new Binding("PreviousHistoryCommand"));
        paging.Children.Add(previous);
        var pageDisplay = new TextBlock();
        pageDisplay.Bind(TextBlock.TextProperty, new Binding("HistoryPageDisplay"));
        pageDisplay.Classes.Add("muted");
        pageDisplay.VerticalAlignment = VerticalAlignment.Center;
        paging.Children.Add(pageDisplay);
        var next = ActionButton("secondary", "Next");
        next.Bind(Button.CommandProperty, new Binding("NextHistoryCommand"));
        next.Bind(InputElement.IsEnabledProperty, new Binding("HasMoreHistory"));
        paging.Children.Add(next);
        layout.Children.Add(paging);

        return tab;
    }

    /// <summary>
    /// Sits in row 3 and shows only while HasPreview is true. The footer actions hide on the same
    /// flag, so during a preview the only choices are Back, Save customer only and Save and update
    /// matching jobs, all disabled while IsBusy.
    /// </summary>
    private Border BuildUpdatePreviewPanel()
    {
        var panel = new Border();
        Grid.SetRow(panel, 3);
        panel.Classes.Add("job-form-section");
        panel.Margin = new Thickness(24, 0, 24, 16);
        panel.Bind(Visual.IsVisibleProperty, new Binding("HasPreview"));

        var content = new StackPanel { Spacing = 10 };
        panel.Child = content;

        content.Children.Add(SectionTitle("Update matching job details?"));

        var summary = new TextBlock();
        summary.Bind(TextBlock.TextProperty, new Binding("PreviewSummary"));
        summary.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(summary);

        // The headers use widths of 120, two equal star columns and Auto. Rows from
        // BuildFieldMatchRow are separate grids, so they line up under these headings only if they
        // use the same widths.
        var columnHeaders = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*,*,Auto"), ColumnSpacing = 12 };
        columnHeaders.Children.Add(ColumnHeader("Field", 0));
        columnHeaders.Children.Add(ColumnHeader("Before", 1));
        columnHeaders.Children.Add(ColumnHeader("After", 2));
        columnHeaders.Children.Add(ColumnHeader("Matching jobs", 3));
        content.Children.Add(columnHeaders);

        // Adds one row for each CustomerFieldMatchDto in UpdatePreview.Fields.
        var fields = new ItemsControl();
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("UpdatePreview.Fields"));
        fields.ItemTemplate = new FuncDataTemplate<CustomerFieldMatchDto>((_, _) => BuildFieldMatchRow());
        content.Children.Add(fields);

        var note = CaptionLabel("Customised fields and completed jobs will stay unchanged.");
        note.Classes.Add("muted");
        content.Children.Add(note);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        actions.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        var back = ActionButton("secondary", "Back");
        back.Bind(Button.CommandProperty, new Binding("BackToEditingCommand"));
        actions.Children.Add(back);
        var saveCustomerOnly = ActionButton("secondary", "Save customer only");
        saveCustomerOnly.Bind(Button.CommandProperty, new Binding("SaveCustomerOnlyCommand"));
        actions.Children.Add(saveCustomerOnly);
        var updateJobs = ActionButton("primary", "Save and update matching jobs");
        updateJobs.Bind(Button.CommandProperty, new Binding("UpdateJobsCommand"));
        actions.Children.Add(updateJobs);
        content.Children.Add(actions);

        return panel;
    }

    /// <summary>
    /// Sits in row 4 below a 1-pixel top border. The left side holds the unsaved marker and the
    /// archive button, and the right side holds action buttons that each show or enable from their
    /// own flag.
    /// </summary>
    private Border BuildFooter(NameScope nameScope)
    {
        var footer = new Border();
        Grid.SetRow(footer, 4);
        BindResource(footer, Border.BorderBrushProperty, "AppCardBorderBrush");
        footer.BorderThickness = new Thickness(0, 1, 0, 0);
        BindResource(footer, Border.PaddingProperty, "AppFooterPadding");

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        footer.Child = layout;

        var statusArea = new StackPanel();
        BindResource(statusArea, StackPanel.SpacingProperty, "AppGapSmall");
        statusArea.VerticalAlignment = VerticalAlignment.Center;
        var unsaved = new FeedbackMessage { Text = "Unsaved changes" };
        unsaved.Bind(FeedbackMessage.IsActiveProperty, new Binding("IsDirty"));
        statusArea.Children.Add(unsaved);
        // Built directly rather than through ActionButton because its label and style follow the
        // model. IsArchived true gives the secondary class and false gives danger, and since the
        // two bindings negate each other, exactly one class applies at a time.
        var archive = new Button { Name = "ArchiveCustomerButton" };
        nameScope.Register("ArchiveCustomerButton", archive);
        archive.BindClass("secondary", new Binding("IsArchived"), null);
        archive.BindClass("danger", new Binding("!IsArchived"), null);
        archive.Bind(ContentControl.ContentProperty, new Binding("ArchiveLabel"));
        archive.Click += OnArchive;
        archive.Bind(Visual.IsVisibleProperty, new Binding("CanArchive"));
        statusArea.Children.Add(archive);
        layout.Children.Add(statusArea);

        // Hidden while HasPreview is true, which hands the choices over to the preview panel.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(actions, 1);
        actions.Bind(Visual.IsVisibleProperty, new Binding("!HasPreview"));

        // Use latest, Cancel edits and Close run Click handlers in code-behind, while the other
        // footer buttons bind commands.
        var useLatest = ActionButton("secondary", "Use latest");
        useLatest.Click += OnReload;
        useLatest.Bind(Visual.IsVisibleProperty, new Binding("HasRemoteChanges"));
        useLatest.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        actions.Children.Add(useLatest);

        var edit = ActionButton("primary", "Edit customer");
        edit.Bind(Button.CommandProperty, new Binding("BeginEditCommand"));
        edit.Bind(Visual.IsVisibleProperty, new Binding("CanStartEditing"));
        actions.Children.Add(edit);

        var merge = ActionButton("secondary", "Merge customers…");
        merge.Bind(Button.CommandProperty, new Binding("MergeCommand"));
        merge.Bind(Visual.IsVisibleProperty, new Binding("CanMerge"));
        actions.Children.Add(merge);

        var cancelEdits = ActionButton("secondary", "Cancel edits");
        cancelEdits.Classes.Add("offline-safe");
        cancelEdits.Click += OnCancelEdits;
        cancelEdits.Bind(Visual.IsVisibleProperty, new Binding("CanCancelEdits"));
        cancelEdits.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        actions.Children.Add(cancelEdits);

        // Built by hand because its label comes from SaveLabel, and it shows only while IsEditing
        // is true.
        var save = new Button();
        save.Classes.Add("primary");
        save.Bind(ContentControl.ContentProperty, new Binding("SaveLabel"));
        save.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        save.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        actions.Children.Add(save);

        // The preview panel has its own Save customer only button. This footer copy shows on
        // CanSaveCustomerOnly and is hidden whenever the preview is up.
        var saveCustomerOnly = ActionButton("secondary", "Save customer only");
        saveCustomerOnly.Bind(Button.CommandProperty, new Binding("SaveCustomerOnlyCommand"));
        saveCustomerOnly.Bind(Visual.IsVisibleProperty, new Binding("CanSaveCustomerOnly"));
        actions.Children.Add(saveCustomerOnly);

        // Close always stays visible but is disabled while IsBusy is true.
        var close = ActionButton("secondary", "Close");
        close.Classes.Add("offline-safe");
        close.Click += OnClose;
        close.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        actions.Children.Add(close);

        layout.Children.Add(actions);

        return footer;
    }

    /// <summary>
    /// DynamicResourceExtension looks the key up through the target's resource chain and updates
    /// when that resource changes. A control not yet in the visual tree gets its value once it is
    /// attached.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        => target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// The caption's font size comes from the AppFontCaption resource, so all captions change
    /// together.
    /// </summary>
    private static TextBlock CaptionLabel(string text)
    {
        var label = new TextBlock { Text = text };
        BindResource(label, TextBlock.FontSizeProperty, "AppFontCaption");
        return label;
    }

    private static TextBlock SectionTitle(string text)
    {
        var title = new TextBlock();
        title.Classes.Add("section-title");
        title.Text = text;
        return title;
    }

    /// <summary>
    /// Places the heading in the given column of its parent grid; the preview column headings are
    /// built with it.
    /// </summary>
    private static TextBlock ColumnHeader(string text, int column)
    {
        var header = new TextBlock();
        Grid.SetColumn(header, column);
        header.Text = text;
        header.FontWeight = FontWeight.SemiBold;
        return header;
    }

    /// <summary>
    /// Binds the text to path and the read-only state to !CanEdit, so every such box locks at once
    /// when editing is not allowed. MaxLength stops typed and pasted input at the limit, and a
    /// limit of 0 would mean no limit at all.
    /// </summary>
    private static TextBox EditorTextBox(string path, int maxLength)
    {
        var textBox = new TextBox();
        textBox.Classes.Add("job-value");
        textBox.Bind(TextBox.TextProperty, new Binding(path));
        textBox.MaxLength = maxLength;
        textBox.Bind(TextBox.IsReadOnlyProperty, new Binding("!CanEdit"));
        return textBox;
    }

    /// <summary>
    /// Puts the caption 5 pixels above the editor, the pattern the detail fields share.
    /// </summary>
    private static StackPanel FieldGroup(string caption, Control editor)
    {
        var group = new StackPanel { Spacing = 5 };
        group.Children.Add(CaptionLabel(caption));
        group.Children.Add(editor);
        return group;
    }

    /// <summary>
    /// Sets only one style class and fixed text, and callers attach commands or handlers
    /// themselves.
    /// </summary>
    private static Button ActionButton(string styleClass, string content)
    {
        var button = new Button();
        button.Classes.Add(styleClass);
        button.Content = content;
        return button;
    }
}

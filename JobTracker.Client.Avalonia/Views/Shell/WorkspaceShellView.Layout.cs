/*
 * Builds the workspace shell's whole visual tree in code rather than markup: a two-column grid
 * with a sidebar on the left and a main area on the right. The sidebar holds an organisation
 * identity row with its switcher flyout, a scrolling list of navigation buttons, and an account
 * row with its own flyout. The main area holds a subscription banner, the page host and an
 * onboarding panel. Every builder receives the one NameScope created in InitializeComponent and
 * registers the controls that are looked up later by name. Visibility and text come from binding
 * paths on the DataContext, while brushes, sizes and margins follow resource observables.
 */
namespace JobTracker.Client.Avalonia.Views.Shell;
using global::System;
using global::Avalonia;
using global::Avalonia.Automation;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Interactivity;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::JobTracker.Client.Avalonia.Controls;
using global::JobTracker.Client.Avalonia.Navigation;
using global::JobTracker.Client.Core.ViewModels.Workspace;

public partial class WorkspaceShellView : UserControl, IHeaderNavigationHost
{
    // The controls InitializeComponent registers by name, looked up as markup-generated fields would be.
    private RailIdentityRow OrganizationIdentityRow => Named<RailIdentityRow>();
    private RailIdentityRow AccountIdentityRow => Named<RailIdentityRow>();
    private ContentControl PageHost => Named<ContentControl>();
    private Grid OrganizationOnboardingHost => Named<Grid>();
    private Button DashboardNavigationButton => Named<Button>();
    private Button JobsNavigationButton => Named<Button>();
    private Button InventoryNavigationButton => Named<Button>();
    private Button CustomersNavigationButton => Named<Button>();
    private Button QuotesNavigationButton => Named<Button>();
    private Button InvoicesNavigationButton => Named<Button>();
    private Button MembersNavigationButton => Named<Button>();
    private Button AccessNavigationButton => Named<Button>();
    private Button ActivityNavigationButton => Named<Button>();

    /// <summary>
    /// Resolves each named-control property through CallerMemberName, so the property's own name is
    /// the key; for example, PageHost becomes Find&lt;ContentControl&gt;("PageHost"). Each property
    /// name must match the string passed to Register. The properties can only be read once
    /// InitializeComponent has attached the scope to this view.
    /// </summary>
    private T Named<T>([global::System.Runtime.CompilerServices.CallerMemberName] string name = "") where T : Control
        => NameScope.GetNameScope(this)!.Find<T>(name)!;

    /// <summary>
    /// Every builder shares one NameScope, which is attached to the view and completed only after
    /// the full tree exists and Content is set. Once Complete has run, no further names can be
    /// registered, so every Register call has to happen inside the builders called here.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        BindResource(this, TemplatedControl.BackgroundProperty, "AppWindowBackgroundBrush");

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        root.Children.Add(BuildSidebar(nameScope));
        root.Children.Add(BuildMainArea(nameScope));
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Border BuildSidebar(NameScope nameScope)
    {
        // Only the right edge gets a 1-pixel border, which draws the line between the sidebar and
        // the main column.
        var sidebar = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(sidebar, 0);
        BindResource(sidebar, Layoutable.WidthProperty, "AppSidebarWidth");
        BindResource(sidebar, Border.BackgroundProperty, "AppSidebarBackgroundBrush");
        BindResource(sidebar, Border.BorderBrushProperty, "AppCardBorderBrush");

        // The Auto,*,Auto rows pin the organisation section to the top and the account section to
        // the bottom. The navigation list takes the leftover height and scrolls within it.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        layout.Children.Add(BuildOrganizationSection(nameScope));
        layout.Children.Add(BuildNavigationSection(nameScope));
        layout.Children.Add(BuildAccountSection(nameScope));
        sidebar.Child = layout;
        return sidebar;
    }

    private StackPanel BuildOrganizationSection(NameScope nameScope)
    {
        var section = new StackPanel { Spacing = 0 };
        Grid.SetRow(section, 0);

        var chevron = CreateIcon("AppIconChevronDown", 12);
        chevron.HorizontalAlignment = HorizontalAlignment.Center;
        chevron.VerticalAlignment = VerticalAlignment.Center;

        // Clicking the main part of this row goes to the dashboard, while its chevron action opens
        // the organisation flyout. The account row further down reverses this pairing.
        var organizationRow = new RailIdentityRow
        {
            Name = "OrganizationIdentityRow",
            PrimaryAutomationName = "Open organisation dashboard",
            ActionAutomationName = "Open organisation menu",
            ActionToolTip = "Switch or manage organisations",
            ActionContent = chevron,
            ActionFlyout = BuildOrganizationFlyout()
        };
        nameScope.Register("OrganizationIdentityRow", organizationRow);
        organizationRow.Bind(RailIdentityRow.PrimaryTextProperty, new Binding("OrganizationName"));
        // The StringFormat wraps the membership text, so a MembershipDisplay of "Owner" shows as
        // "Owner access".
        organizationRow.Bind(RailIdentityRow.SecondaryTextProperty, new Binding("MembershipDisplay") { StringFormat = "{0} access" });
        organizationRow.Bind(RailIdentityRow.InitialsProperty, new Binding("OrganizationInitials"));
        organizationRow.PrimaryClick += OnDashboardClicked;
        // This row shows only when HasOrganization is true. The label and create row below bind to
        // "!HasOrganization", the negated path, so for a boolean value just one of the two groups
        // is visible.
        organizationRow.Bind(Visual.IsVisibleProperty, new Binding("HasOrganization"));
        section.Children.Add(organizationRow);

        var sectionLabel = new TextBlock { Text = "ORGANISATION" };
        sectionLabel.Classes.Add("eyebrow");
        BindResource(sectionLabel, Layoutable.MarginProperty, "AppSidebarSectionLabelMargin");
        sectionLabel.Bind(Visual.IsVisibleProperty, new Binding("!HasOrganization"));
        section.Children.Add(sectionLabel);

        // This placeholder row is not registered in the name scope and hides its action part. It
        // offers creation when the user has no organisation yet.
        var createRow = new RailIdentityRow
        {
            PrimaryText = "Create organisation",
            Initials = "+",
            IsActionVisible = false,
            PrimaryAutomationName = "Create an organisation"
        };
        createRow.PrimaryClick += OnCreateOrganizationClicked;
        createRow.Bind(Visual.IsVisibleProperty, new Binding("!HasOrganization"));
        section.Children.Add(createRow);

        // The divider under the organisation row appears only alongside that row.
        var divider = CreateDivider();
        divider.Bind(Visual.IsVisibleProperty, new Binding("HasOrganization"));
        section.Children.Add(divider);

        return section;
    }

    private Flyout BuildOrganizationFlyout()
    {
        var menu = new StackPanel { Width = 274, Spacing = 2, Margin = new Thickness(4) };

        var heading = new TextBlock
        {
            Text = "Organisations",
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(9, 4, 9, 7)
        };
        BindResource(heading, TextBlock.FontSizeProperty, "AppFontBody");
        menu.Children.Add(heading);

        // The data template ignores both its item and name-scope arguments. Each button from
        // BuildOrganizationChoiceButton therefore depends on the WorkspaceOrganizationChoice
        // becoming its DataContext through the ItemsControl.
        var organizations = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<WorkspaceOrganizationChoice>((_, _) => BuildOrganizationChoiceButton())
        };
        organizations.Bind(ItemsControl.ItemsSourceProperty, new Binding("Organizations"));
        // Caps the list at 260 pixels, so a long organisation list scrolls vertically inside the
        // fixed-width flyout instead of growing it.
        menu.Children.Add(new ScrollViewer
        {
            MaxHeight = 260,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = organizations
        });

        var divider = CreateDivider();
        divider.Margin = new Thickness(8, 5, 8, 5);
        menu.Children.Add(divider);

        var settingsItem = CreateRailMenuItem("Open organisation settings", OnOrganizationSettingsClicked, CreateIcon("AppIconSettings", 15), "Organisation settings");
        // Only the settings entry is conditional, based on CanOpenOrganizationSettings; the create
        // and join entries are always shown.
        settingsItem.Bind(Visual.IsVisibleProperty, new Binding("CanOpenOrganizationSettings"));
        menu.Children.Add(settingsItem);
        // Shares OnCreateOrganizationClicked with the sidebar create row and the onboarding panel,
        // so all three entry points behave the same.
        menu.Children.Add(CreateRailMenuItem("Create a new organisation", OnCreateOrganizationClicked, CreateIcon("AppIconAdd", 14), "Create organisation"));
        menu.Children.Add(CreateRailMenuItem("Join another organisation with an invite code", OnJoinOrganizationClicked, CreateIcon("AppIconPeople", 15), "Join with invite code"));

        return new Flyout { Placement = PlacementMode.RightEdgeAlignedTop, Content = menu };
    }

    private ScrollViewer BuildNavigationSection(NameScope nameScope)
    {
        var items = new StackPanel { Spacing = 0 };

        var workspaceLabel = new TextBlock { Text = "WORKSPACE" };
        workspaceLabel.Classes.Add("eyebrow");
        BindResource(workspaceLabel, Layoutable.MarginProperty, "AppSidebarWorkspaceLabelMargin");
        workspaceLabel.Bind(Visual.IsVisibleProperty, new Binding("HasOrganization"));
        items.Children.Add(workspaceLabel);

        // Dashboard shows whenever an organisation exists; each other button is gated by its own
        // permission flag. The column strings shape the icon, label and badge cells. "25,*,Auto"
        // gives a 25-pixel icon cell and a stretching label. Inventory's "24,*" has no third cell.
        items.Children.Add(CreateNavigationButton(nameScope, "DashboardNavigationButton", "HasOrganization", OnDashboardClicked, "25,*,Auto", "AppIconHome", "Dashboard"));
        items.Children.Add(CreateNavigationButton(nameScope, "JobsNavigationButton", "CanViewJobs", OnJobsClicked, "25,*,Auto", "AppIconJobs", "Jobs"));
        items.Children.Add(CreateNavigationButton(nameScope, "InventoryNavigationButton", "CanViewInventory", OnInventoryClicked, "24,*", "AppIconInventory", "Inventory"));
        items.Children.Add(CreateNavigationButton(nameScope, "CustomersNavigationButton", "CanViewCustomers", OnCustomersClicked, "25,*,Auto", "AppIconCustomers", "Customers"));
        // Beta buttons use "25,Auto,*", so the label cell fits its text and the badge in column 2
        // sits directly after the word instead of at the far right edge.
        items.Children.Add(CreateNavigationButton(nameScope, "QuotesNavigationButton", "CanViewQuotes", OnQuotesClicked, "25,Auto,*", "AppIconQuotes", "Quotes", "Quotes, beta", isBeta: true));
        items.Children.Add(CreateNavigationButton(nameScope, "InvoicesNavigationButton", "CanViewInvoices", OnInvoicesClicked, "25,Auto,*", "AppIconInvoices", "Invoices", "Invoices, beta", isBeta: true));
        items.Children.Add(CreateNavigationButton(nameScope, "MembersNavigationButton", "CanViewMembers", OnMembersClicked, "25,*,Auto", "AppIconPeople", "Members"));
        // Passes an explicit automation name equal to the visible text, unlike most other buttons,
        // which pass none.
        items.Children.Add(CreateNavigationButton(nameScope, "AccessNavigationButton", "CanManageAccess", OnAccessClicked, "25,*,Auto", "AppIconLock", "Permission groups", "Permission groups"));
        items.Children.Add(CreateNavigationButton(nameScope, "ActivityNavigationButton", "CanViewActivity", OnActivityClicked, "25,*,Auto", "AppIconActivity", "Activity"));

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = items
        };
        Grid.SetRow(scroller, 1);
        return scroller;
    }

    /// <summary>
    /// Registers the button under the same string used as its Name, which is what lets the matching
    /// property such as JobsNavigationButton find it. The caller supplies the visibility binding
    /// path, click handler and grid column layout.
    /// </summary>
    private Button CreateNavigationButton(
        NameScope nameScope,
        string name,
        string visibilityPath,
        EventHandler<RoutedEventArgs> onClick,
        string columns,
        string iconKey,
        string text,
        string? automationName = null,
        bool isBeta = false)
    {
        var button = new Button { Name = name };
        nameScope.Register(name, button);
        button.Classes.Add("nav");
        // Sets the automation name only when one is supplied; otherwise the property is left
        // untouched.
        if (automationName != null)
        {
            AutomationProperties.SetName(button, automationName);
        }
        button.Click += onClick;
        button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var icon = CreateIcon(iconKey, 15);
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.HorizontalAlignment = HorizontalAlignment.Left;

        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        content.Children.Add(icon);
        content.Children.Add(label);
        if (isBeta)
        {
            // The badge's TextBlock is created empty, so its text and appearance come only from
            // styles that match the nav-beta class.
            var badge = new Border { Child = new TextBlock() };
            Grid.SetColumn(badge, 2);
            badge.Classes.Add("nav-beta");
            content.Children.Add(badge);
        }
        button.Content = content;
        return button;
    }

    private StackPanel BuildAccountSection(NameScope nameScope)
    {
        var section = new StackPanel { Spacing = 0 };
        Grid.SetRow(section, 2);

        // Registered by name but left empty here, so its children have to be added through a name
        // lookup.
        var debugHost = new StackPanel { Name = "DebugNavigationHost", Spacing = 0 };
        nameScope.Register("DebugNavigationHost", debugHost);
        section.Children.Add(debugHost);

        var divider = CreateDivider();
        BindResource(divider, Layoutable.MarginProperty, "AppSidebarDividerMargin");
        section.Children.Add(divider);

        var settingsIcon = CreateIcon("AppIconSettings", 15);
        settingsIcon.HorizontalAlignment = HorizontalAlignment.Center;
        settingsIcon.VerticalAlignment = VerticalAlignment.Center;

        // Here the primary part opens the account flyout and the action part goes to account
        // settings, the opposite of the organisation row's pairing.
        var accountRow = new RailIdentityRow
        {
            Name = "AccountIdentityRow",
            PrimaryAutomationName = "Open account menu",
            ActionAutomationName = "Open account settings",
            ActionToolTip = "Account settings",
            ActionContent = settingsIcon,
            PrimaryFlyout = BuildAccountFlyout()
        };
        nameScope.Register("AccountIdentityRow", accountRow);
        accountRow.Bind(RailIdentityRow.PrimaryTextProperty, new Binding("DisplayName"));
        accountRow.Bind(RailIdentityRow.SecondaryTextProperty, new Binding("OrganizationName"));
        accountRow.Bind(RailIdentityRow.InitialsProperty, new Binding("AccountInitials"));
        accountRow.ActionClick += OnAccountSettingsClicked;
        section.Children.Add(accountRow);

        return section;
    }

    private Flyout BuildAccountFlyout()
    {
        var menu = new StackPanel { Width = 270, Spacing = 12, Margin = new Thickness(6) };

        var displayName = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindResource(displayName, TextBlock.FontSizeProperty, "AppFontEmphasis");
        displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

        var email = new TextBlock { TextWrapping = TextWrapping.Wrap };
        email.Classes.Add("muted");
        BindResource(email, TextBlock.FontSizeProperty, "AppFontCaption");
        email.Bind(TextBlock.TextProperty, new Binding("Email"));

        var identity = new StackPanel { Spacing = 3 };
        identity.Children.Add(displayName);
        identity.Children.Add(email);
        menu.Children.Add(identity);
        menu.Children.Add(CreateDivider());

        // A two-by-two grid of label/value pairs for organisation and membership. It is hidden as
        // a whole when HasOrganization is false.
        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        details.Bind(Visual.IsVisibleProperty, new Binding("HasOrganization"));
        // The 14-pixel right margin separates the label column from the values. Only the first row
        // adds 7 pixels below it to space the two rows.
        details.Children.Add(CreateDetailLabel("Organisation", 0, new Thickness(0, 0, 14, 7)));
        // The organisation name may wrap within the 270-pixel flyout, while the membership value
        // stays on one line.
        details.Children.Add(CreateDetailValue("OrganizationName", 0, wrap: true));
        details.Children.Add(CreateDetailLabel("Membership", 1, new Thickness(0, 0, 14, 0)));
        details.Children.Add(CreateDetailValue("MembershipDisplay", 1, wrap: false));
        menu.Children.Add(details);
        menu.Children.Add(CreateDivider());

        var signOut = new Button
        {
            Content = "Log out",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // The logout button takes its colours from the error brushes, so it stands apart from the
        // rest of the menu.
        BindResource(signOut, TemplatedControl.BackgroundProperty, "AppErrorBrush");
        BindResource(signOut, TemplatedControl.ForegroundProperty, "AppErrorForegroundBrush");
        signOut.Click += OnSignOutClicked;
        menu.Children.Add(signOut);

        // Opens aligned to the bottom because the account row sits at the foot of the sidebar,
        // whereas the organisation flyout aligns to the top.
        return new Flyout { Placement = PlacementMode.RightEdgeAlignedBottom, Content = menu };
    }

    /// <summary>
    /// Labels stay in grid column 0 by default; the caller supplies the row and the margin.
    /// </summary>
    private static TextBlock CreateDetailLabel(string text, int row, Thickness margin)
    {
        var label = new TextBlock { Text = text, Margin = margin };
        Grid.SetRow(label, row);
        label.Classes.Add("muted");
        BindResource(label, TextBlock.FontSizeProperty, "AppFontSmall");
        return label;
    }

    /// <summary>
    /// Values go in column 1 and bind their text to the given path; wrapping is turned on only when
    /// requested.
    /// </summary>
    private static TextBlock CreateDetailValue(string path, int row, bool wrap)
    {
        var value = new TextBlock { FontWeight = FontWeight.Medium };
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        BindResource(value, TextBlock.FontSizeProperty, "AppFontSmall");
        value.Bind(TextBlock.TextProperty, new Binding(path));
        if (wrap)
        {
            value.TextWrapping = TextWrapping.Wrap;
        }
        return value;
    }

    /// <summary>
    /// The page host and the onboarding panel share row 1. The onboarding panel is added later, so
    /// when visible it draws over the page host.
    /// </summary>
    private Grid BuildMainArea(NameScope nameScope)
    {
        var main = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(main, 1);

        main.Children.Add(BuildSubscriptionBanner(nameScope));

        var pageHost = new ContentControl { Name = "PageHost" };
        Grid.SetRow(pageHost, 1);
        nameScope.Register("PageHost", pageHost);
        main.Children.Add(pageHost);

        main.Children.Add(BuildOrganizationOnboarding(nameScope));
        return main;
    }

    /// <summary>
    /// The whole banner is one button leading to billing. Its automation name is bound to the same
    /// SubscriptionBannerAction text that is shown as the action label.
    /// </summary>
    private Button BuildSubscriptionBanner(NameScope nameScope)
    {
        var banner = new Button { Name = "SubscriptionBanner" };
        nameScope.Register("SubscriptionBanner", banner);
        Grid.SetRow(banner, 0);
        banner.Classes.Add("subscription-banner");
        banner.Bind(Visual.IsVisibleProperty, new Binding("ShowSubscriptionBanner"));
        banner.Click += OnBillingBannerClicked;
        banner.Bind(AutomationProperties.NameProperty, new Binding("SubscriptionBannerAction"));

        // Both icons sit in one grid cell with opposite bindings on InSubscriptionGrace, so the
        // lock shows outside the grace period and the activity icon during it.
        var lockIcon = CreateAccentIcon("AppIconLock", 16);
        lockIcon.Bind(Visual.IsVisibleProperty, new Binding("!InSubscriptionGrace"));
        var graceIcon = CreateAccentIcon("AppIconActivity", 17);
        graceIcon.Bind(Visual.IsVisibleProperty, new Binding("InSubscriptionGrace"));
        var iconHost = new Grid();
        iconHost.Children.Add(lockIcon);
        iconHost.Children.Add(graceIcon);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("SubscriptionBannerTitle"));

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("secondary");
        BindResource(detail, TextBlock.FontSizeProperty, "AppFontLabel");
        detail.Bind(TextBlock.TextProperty, new Binding("SubscriptionBannerDetail"));

        var message = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(message, 1);
        message.Children.Add(title);
        message.Children.Add(detail);

        var actionText = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindResource(actionText, TextBlock.ForegroundProperty, "AppAccentBrush");
        actionText.Bind(TextBlock.TextProperty, new Binding("SubscriptionBannerAction"));

        var action = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 7
        };
        Grid.SetColumn(action, 2);
        action.Children.Add(actionText);
        action.Children.Add(CreateAccentIcon("AppIconChevronRight", 12));

        // Auto,*,Auto keeps the icon and the action at their natural widths while the message
        // takes the remaining space and wraps.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        content.Children.Add(iconHost);
        content.Children.Add(message);
        content.Children.Add(action);
        banner.Content = content;
        return banner;
    }

    private Grid BuildOrganizationOnboarding(NameScope nameScope)
    {
        // Starts hidden with no visibility binding, so it appears only when set through the
        // OrganizationOnboardingHost property. Its window-background fill hides the page host
        // while it covers row 1.
        var host = new Grid { Name = "OrganizationOnboardingHost", IsVisible = false };
        Grid.SetRow(host, 1);
        nameScope.Register("OrganizationOnboardingHost", host);
        BindResource(host, Panel.BackgroundProperty, "AppWindowBackgroundBrush");

        var eyebrow = new TextBlock { Text = "GET STARTED" };
        eyebrow.Classes.Add("eyebrow");

        var title = new TextBlock { Text = "Set up your workspace" };
        title.Classes.Add("page-title");

        var intro = new TextBlock
        {
            LineHeight = 18,
            TextWrapping = TextWrapping.Wrap,
            Text = "Your account is ready. Create an organisation for your business, or join one using the invitation sent to your email."
        };
        intro.Classes.Add("secondary");
        BindResource(intro, TextBlock.FontSizeProperty, "AppFontLabel");

        var header = new StackPanel { Spacing = 7 };
        header.Children.Add(eyebrow);
        header.Children.Add(title);
        header.Children.Add(intro);

        var createButton = new Button { Content = "Create organisation" };
        createButton.Classes.Add("primary");
        createButton.Click += OnCreateOrganizationClicked;

        var joinButton = new Button { Content = "Join with invite code" };
        joinButton.Classes.Add("secondary");
        joinButton.Click += OnJoinOrganizationClicked;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(createButton);
        actions.Children.Add(joinButton);

        // Limits the onboarding text to 600 pixels and anchors it to the top left, so it does not
        // stretch across a wide window.
        var panel = new StackPanel
        {
            MaxWidth = 600,
            Margin = new Thickness(48, 42, 48, 48),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = 20
        };
        panel.Children.Add(header);
        panel.Children.Add(CreateDivider());
        panel.Children.Add(actions);

        host.Children.Add(panel);
        return host;
    }

    /// <summary>
    /// The icon sits in a fixed 18-pixel column with 9 pixels of spacing, which aligns the labels
    /// of all flyout entries whatever their icon width. Unlike navigation buttons, these buttons
    /// are not registered by name.
    /// </summary>
    private static Button CreateRailMenuItem(string automationName, EventHandler<RoutedEventArgs> onClick, PathIcon icon, string text)
    {
        var button = new Button();
        button.Classes.Add("rail-menu-item");
        AutomationProperties.SetName(button, automationName);
        button.Click += onClick;

        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*"), ColumnSpacing = 9 };
        content.Children.Add(icon);
        content.Children.Add(label);
        button.Content = content;
        return button;
    }

    private static Border CreateDivider()
    {
        // A 1-pixel strip filled with the card border brush; callers adjust its margin where
        // spacing differs.
        var divider = new Border { Height = 1 };
        BindResource(divider, Border.BackgroundProperty, "AppCardBorderBrush");
        return divider;
    }

    /// <summary>
    /// Same as CreateIcon, but the foreground follows the accent brush resource.
    /// </summary>
    private PathIcon CreateAccentIcon(string resourceKey, double size)
    {
        var icon = CreateIcon(resourceKey, size);
        BindResource(icon, TemplatedControl.ForegroundProperty, "AppAccentBrush");
        return icon;
    }

    private PathIcon CreateIcon(string resourceKey, double size)
    {
        // Width and height both use the given size. If the key is missing or not a Geometry, Data
        // is null and the icon draws nothing.
        return new PathIcon { Data = FindIcon(resourceKey), Width = size, Height = size };
    }

    /// <summary>
    /// Resolves the geometry once at build time, unlike BindResource, which keeps following
    /// changes.
    /// </summary>
    private Geometry? FindIcon(string resourceKey)
    {
        // The application lookup runs only if this control's lookup fails. The comparison with
        // true treats a missing Application.Current as not found.
        if (this.TryFindResource(resourceKey, out var value)
            || Application.Current?.TryFindResource(resourceKey, out value) == true)
        {
            // A resource that exists but is not a Geometry yields null through the as cast.
            return value as Geometry;
        }
        return null;
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey)
    {
        // Binding to the resource observable means the property updates whenever the resource
        // under this key changes, for example when the theme is switched.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}

/*
 * Drives the client's quote, invoice, payment and job-link flows end to end through view models
 * and through windows run under Avalonia's headless test platform, with services resolved from the
 * session via the static Get. Each test first calls SignUpAsync to get a fresh organization, then
 * builds documents with the helpers NewQuoteAsync, AddLine, IssuedQuoteAsync and
 * StandaloneInvoiceAsync. Windows are driven by routed click events, simulated key input and
 * save-menu choices. Any effect that lands asynchronously is awaited with Until, which polls
 * rather than assuming a fixed delay. Org, Invoices and Jobs are re-read on every access, so they
 * follow whichever organization the latest sign-up selected.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Windows.Invoices;
using JobTracker.Client.Avalonia.Windows.Printing;
using JobTracker.Client.Avalonia.Windows.Quotes;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Quotes;
using JobTracker.Tests.Client.Harness;
using static JobTracker.Tests.Client.Harness.Session;

namespace JobTracker.Tests.Client;

/// <summary>Quotes, invoices and payments through the program's view models, windows and the server replacement.</summary>
public class SalesDocumentJobsTests
{
    /// <summary>
    /// The null-forgiving access assumes an organization has been selected; read before
    /// SignUpAsync, Selected is null and this throws NullReferenceException.
    /// </summary>
    private static Guid Org => Get<OrganizationSessionStore>().Selected!.OrganizationId;
    private static IInvoicesClientService Invoices => Get<IInvoicesClientService>();
    private static IJobsClientService Jobs => Get<IJobsClientService>();

    /// <summary>
    /// Fails the test with the response's own ErrorMessage when Success is false, so a rejected
    /// command reports why. Otherwise it returns Data as-is, which may still be null on a
    /// successful response with no payload.
    /// </summary>
    private static T Ok<T>(TELRATRONet.Base.Shared.Commands.Responses.CommandResponse<T> response)
    {
        Assert.True(response.Success, response.ErrorMessage);
        return response.Data!;
    }

    /// <summary>
    /// Builds an invoice editor with no window. With no argument it starts a new invoice. Passing a
    /// saved invoice opens a second, independent editor on it, which lets a test make one editor
    /// stale.
    /// </summary>
    private static InvoiceEditorViewModel InvoiceEditor(InvoiceDto? invoice = null) => new(Invoices, Get<IInventoryClientService>(),
        Get<ICustomersClientService>(), Get<OrganizationSessionStore>(), Get<ConnectionAccessState>(), invoice);

    /// <summary>
    /// Signs up with a new organization, then waits out the organization reload its context event starts: an editor
    /// drops a write answered after the selection object changes.
    /// </summary>
    private static async Task SignUpAsync()
    {
        // The harness call creates the user and organization. The waiting below is needed because
        // the editors used next would otherwise hit a late selection change.
        var session = await SignUpWithOrganizationAsync("Ada Lovelace", "Lovelace Plumbing");
        // Each PropertyChanged on the session resets this timestamp, so the wait below ends only
        // after 600 ms with no change at all.
        var changed = DateTime.UtcNow;
        void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => changed = DateTime.UtcNow;
        session.PropertyChanged += Changed;
        await Until(() => DateTime.UtcNow - changed > TimeSpan.FromMilliseconds(600), "the organization settles");
        // Unsubscribes so later session changes no longer write to this local after the method
        // returns.
        session.PropertyChanged -= Changed;
    }

    /// <summary>"Create quote" on the list hands over the new editor; its window initializes it.</summary>
    private static async Task<QuoteEditorViewModel> NewQuoteAsync(QuoteListViewModel? list = null)
    {
        list ??= Get<QuoteListViewModel>();
        QuoteEditorViewModel? editor = null;
        // The handler captures the editor the list hands over. This relies on CreateCommand
        // raising EditorRequested before it returns; if it does not, editor is still null on the
        // next await and the test throws.
        list.EditorRequested += opened => editor = opened;
        Assert.True(list.CanCreate);
        list.CreateCommand.Execute(null);
        // Performs the initialization a QuoteEditorWindow would do; the currency and tax checks in
        // the first test depend on it having run.
        await editor!.InitializeAsync();
        return editor;
    }

    private static QuoteLineViewModel AddLine(SalesDocumentEditorViewModel editor, string description, decimal quantity, decimal price)
    {
        editor.AddCustomLineCommand.Execute(null);
        // Takes the last line, i.e. the one AddCustomLineCommand just appended, then sets its
        // description, quantity and price in one tuple assignment.
        var line = editor.Lines[^1];
        (line.Description, line.Quantity, line.UnitPrice) = (description, quantity, price);
        return line;
    }

    /// <summary>An issued quote for Ada with two lines and a 10 % discount: 1,561.50 without tax.</summary>
    private static async Task<QuoteEditorViewModel> IssuedQuoteAsync(bool accept)
    {
        // Starts from a fresh editor taken from the shared quote list.
        var editor = await NewQuoteAsync();
        (editor.Title, editor.RecipientName, editor.Email) = ("Hot water cylinder replacement", "Ada", "ada@example.com");
        // Pre-tax total traced: 1 × 1450 + 3 × 95 = 1735, and the 10% overall discount leaves 1735
        // × 0.9 = 1561.50.
        AddLine(editor, "180 L cylinder", 1, 1450m);
        AddLine(editor, "Labour", 3, 95m);
        editor.OverallDiscount.Text = "10%";
        // Passing true to SaveQuoteAsync saves and issues the quote; a null result fails the test
        // and shows the editor's ErrorMessage.
        Assert.True(await editor.SaveQuoteAsync(true) is not null, editor.ErrorMessage);
        // Only an issued quote can be accepted, so acceptance is recorded after the save above.
        if (accept) await editor.AcceptCommand.ExecuteAsync(null);
        return editor;
    }

    /// <summary>
    /// Creates a job under a new version 7 id through the jobs service directly; Ok fails the test
    /// if the server rejects it.
    /// </summary>
    private static async Task<JobDto> JobAsync(string title) =>
        Ok(await Jobs.SaveAsync(new SaveJobAction
        {
            OrganizationId = Org, JobId = Guid.CreateVersion7(), Details = new JobDetailsDto { Title = title, Description = "Work" }
        }));

    /// <summary>
    /// Polls up to 500 times, 20 ms apart, for about ten seconds in all. Awaiting the delay lets
    /// pending asynchronous work run between checks.
    /// </summary>
    private static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(20);
        }
        // The condition is evaluated once more after the loop, so it passes if it became true
        // during the last delay; otherwise the assertion message names what never happened.
        Assert.True(condition(), what);
    }

    private static void Choose(Window window, string? menuItem = null)
    {
        // With no menuItem this raises the split button's own Click, its primary action. Otherwise
        // it raises Click on the one flyout MenuItem whose header is exactly that text; Single
        // throws if none or several match.
        var save = window.FindControl<DocumentSaveButton>("SaveActions")!;
        if (menuItem is null) save.RaiseEvent(new RoutedEventArgs(SplitButton.ClickEvent));
        else ((MenuFlyout)save.Flyout!).Items.OfType<MenuItem>().Single(item => (string?)item.Header == menuItem)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>Clicks the shown, enabled button with this text.</summary>
    private static void Click(Control root, string text) => root.GetVisualDescendants().Concat(root.GetLogicalDescendants()).OfType<Button>()
        .First(button => button.Content as string == text && button.IsVisible && button.IsEffectivelyEnabled).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Waits until owner has opened a window of type T, then returns it. Single fails the test if
    /// two such windows are open at once.
    /// </summary>
    private static async Task<T> OwnedAsync<T>(Window owner) where T : Window
    {
        await Until(() => owner.OwnedWindows.OfType<T>().Any(), typeof(T).Name + " opens");
        return owner.OwnedWindows.OfType<T>().Single();
    }

    [AvaloniaFact]
    public async Task A_quote_from_catalogue_and_free_text_lines_is_priced_by_QuoteCalculation_and_saved_for_its_customer()
    {
        // Every test begins this way so it works in its own freshly created organization.
        await SignUpAsync();
        var inventory = Get<IInventoryClientService>();
        // The settings save passes the revision just read as ExpectedRevision. It sets NZD and 15%
        // GST, which the new editor must pick up.
        var settings = Ok(await inventory.SaveSettingsAsync(new SaveInventorySettingsAction
        {
            OrganizationId = Org, ExpectedRevision = Ok(await inventory.GetSettingsAsync(new GetInventorySettingsRequest { OrganizationId = Org })).Revision,
            CurrencyCode = "NZD", Tax = new SalesTaxSettingsDto { ChargeTax = true, Label = "GST", Rate = 15m, RegistrationNumber = "123-456-789" }
        }));
        // The item is stocked with an opening quantity of 1, so asking for 2 later leaves one
        // short. ExpectedSettingsRevision comes from the settings save just made.
        var item = Ok(await inventory.SaveAsync(new SaveCatalogueItemAction
        {
            OrganizationId = Org, ItemId = Guid.CreateVersion7(), OperationId = Guid.CreateVersion7(), ExpectedSettingsRevision = settings.Revision, OpeningQuantity = 1,
            Details = new CatalogueDetailsDto { Name = "180 L cylinder", Kind = CatalogueItemKind.StockedProduct, SellingPrice = 1450m }
        }));
        var customer = Ok(await Get<ICustomersClientService>().SaveAsync(new SaveCustomerAction
        {
            OrganizationId = Org, CustomerId = Guid.CreateVersion7(), OperationId = Guid.CreateVersion7(),
            Details = new CustomerDetailsDto { Name = "Ada Byron", Email = "ada@example.com" }
        }));

        var list = Get<QuoteListViewModel>();
        var editor = await NewQuoteAsync(list);
        // A new quote takes its currency and tax from the organization's settings, loaded by
        // InitializeAsync.
        Assert.Equal(("NZD", true, 15m), (editor.CurrencyCode, editor.TaxRegistered, editor.TaxRate));
        // "Ada B" must match exactly one customer; choosing the suggestion fills the recipient
        // name, email and customer id.
        editor.SelectCustomerSuggestion(Assert.Single(await editor.SuggestCustomersAsync("Ada B")));
        Assert.Equal(("Ada Byron", "ada@example.com", customer.CustomerId), (editor.RecipientName, editor.Email, editor.CustomerId));

        // In the window, typing part of the item's name in the line's box offers it from the catalogue; Down and Enter take it.
        editor.AddCustomLineCommand.Execute(null);
        var cylinder = editor.Lines[0];
        var window = new QuoteEditorWindow(editor);
        window.Show();
        // The description control appears only after the window lays out the line, so the test
        // waits for it before looking inside.
        await Until(() => window.GetVisualDescendants().OfType<SalesLineDescription>().Any(), "the line shows");
        var entry = window.GetVisualDescendants().OfType<SalesLineDescription>().Single().GetVisualDescendants().OfType<CommittedAutoCompleteBox>().Single();
        entry.Focus();
        // Typed text goes to the focused autocomplete box. Its dropdown opens asynchronously and
        // must offer only the stocked item.
        window.KeyTextInput("cyl");
        await Until(() => entry.IsDropDownOpen, "the catalogue item is offered");
        Assert.Equal([item.ItemId], entry.ItemsSource!.Cast<CatalogueItemDto>().Select(offered => offered.ItemId));
        // Down moves the selection onto the offered item and shows its name. Enter then commits
        // the item to the line, which fills its description, price and catalogue flag, as checked
        // below.
        window.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
        Assert.Equal("180 L cylinder", entry.Text);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // Closing without the prompt leaves the committed line in the view model, so editing
        // continues without the window.
        window.CloseWithoutPrompt();
        cylinder.Quantity = 2;
        Assert.Equal(("180 L cylinder", 1450m, true), (cylinder.Description, cylinder.UnitPrice, cylinder.FromCatalogue));
        var labour = AddLine(editor, "Labour", 3, 115m);
        // Labour is priced tax-inclusive with a $15 line discount, a different tax basis and
        // discount kind from the cylinder line.
        labour.TaxBasis = PriceTaxBasis.TaxInclusive;
        labour.Discount.Text = "$15";

        // The checked mistakes: each blocks the save with its message and sends nothing.
        Assert.Null(await editor.SaveQuoteAsync(false));
        // The checks run in order: the missing title is reported first, because the title was
        // never set.
        Assert.Equal("Enter a document title.", editor.ErrorMessage);
        editor.Title = "Hot water cylinder replacement";
        editor.Email = "ada@";
        Assert.Null(await editor.SaveQuoteAsync(false));
        Assert.Equal("Enter a valid email address, or leave it blank.", editor.ErrorMessage);
        editor.Email = "ada@example.com";
        editor.OverallDiscount.Text = "120%";
        // An out-of-range percentage shows in TotalsMessage at once, before any save is tried, and
        // the save is still refused.
        Assert.Equal("Enter a percentage from 0 to 100.", editor.TotalsMessage);
        Assert.Null(await editor.SaveQuoteAsync(false));

        editor.OverallDiscount.Text = "10%";
        // The shared QuoteCalculation, run on the editor's own details, gives the expected totals;
        // the editor's live totals and the saved quote must both match it.
        Assert.True(QuoteCalculation.TryCalculate(editor.BuildDetails(), out var expected, out _));
        Assert.Equal(expected.Total, editor.Totals.Total);
        var saved = await editor.SaveQuoteAsync(false);
        Assert.Equal((QuoteStatus.Draft, expected.Total, expected.Tax, customer.CustomerId), (saved!.Status, saved.Totals.Total, saved.Totals.Tax, saved.CustomerId));
        // The catalogue line keeps its item id and the default tax-exclusive basis. The free-text
        // labour line has no item id and keeps its inclusive basis.
        Assert.Equal([((Guid?)item.ItemId, PriceTaxBasis.TaxExclusive), (null, PriceTaxBasis.TaxInclusive)], saved.Details.Lines.Select(line => (line.CatalogueItemId, line.TaxBasis)));
        // The stock summary shows the stocked line short by one.
        var stock = Assert.Single(editor.StockRequirements);
        // Two cylinders are needed and one is on hand, so the whole 2 is outstanding and the
        // status reads "1 short".
        Assert.Equal(("180 L cylinder", 2m, 1m, "1 short", true), (stock.Description, stock.Outstanding, stock.OnHand, stock.Status, editor.HasStockShortages));

        // Edit the draft: a line removed is priced again and saved as a new revision.
        editor.BeginEditCommand.Execute(null);
        // Removing the labour line marks the draft dirty. The remaining total is 2 × 1450 = 2900,
        // less 10% gives 2610, and 15% tax on that gives 3001.50.
        editor.RemoveLineCommand.Execute(editor.Lines[1]);
        Assert.True(editor.IsDirty);
        Assert.Equal(2m * 1450m * 0.9m * 1.15m, (await editor.SaveQuoteAsync(false))!.Totals.Total);
        await list.RefreshAsync();
        // The list holds this one quote, and its row shows the total of the latest saved revision.
        Assert.Equal(editor.SavedQuote!.Totals.Total, Assert.Single(list.Items).Total);
    }

    [AvaloniaFact]
    public async Task Issue_accept_revise_and_decline_a_quote_and_its_save_menu_reaches_email_and_preview()
    {
        await SignUpAsync();
        var editor = await NewQuoteAsync();
        (editor.Title, editor.RecipientName) = ("Gutter clean", "Bob");
        AddLine(editor, "Clean gutters", 2, 120m);
        var window = new QuoteEditorWindow(editor);
        window.Show();

        // "Save and email" without a recipient address is refused before anything is saved.
        Choose(window);
        Assert.Equal(("Enter a recipient email address or choose " + DocumentSaveButton.PrintLabel + ".", false), (editor.ErrorMessage, editor.IsSaved));

        Choose(window, "Save as draft");
        // A menu choice runs its save asynchronously, so the test waits for IsSaved rather than
        // asserting at once.
        await Until(() => editor.IsSaved, "the draft is saved");
        // A draft cannot be accepted; only an issued quote can.
        Assert.Equal((QuoteStatus.Draft, false), (editor.SavedQuote!.Status, editor.CanAccept));

        // The print choice issues the draft and opens its preview.
        Choose(window, DocumentSaveButton.PrintLabel);
        // The print choice issues the draft and opens the preview as a window owned by the editor.
        var preview = await OwnedAsync<DocumentPreviewWindow>(window);
        Assert.Equal(("Quote issued.", QuoteStatus.Issued), (editor.SuccessMessage, editor.SavedQuote!.Status));
        preview.Close();
        // The editor stays busy until the preview closes, and CanAccept is only checked once it is
        // free again.
        await Until(() => !editor.IsBusy, "the preview closes");

        Assert.True(editor.CanAccept);
        await editor.AcceptCommand.ExecuteAsync(null);
        // The acceptance is recorded under the signed-in user's name, not the recipient's.
        Assert.Equal(("Customer acceptance recorded.", QuoteStatus.Accepted, "Ada Lovelace", false),
            (editor.SuccessMessage, editor.SavedQuote!.Status, editor.SavedQuote.AcceptedByName, editor.CanAccept));

        await editor.ReviseCommand.ExecuteAsync(null);
        // Revising starts version 2 as a draft already in editing mode, so the line and email
        // changes below apply to it.
        Assert.Equal(("New revision ready to edit.", QuoteStatus.Draft, 2, true), (editor.SuccessMessage, editor.SavedQuote!.Status, editor.SavedQuote.Version, editor.IsEditing));
        editor.Lines[0].Quantity = 3;
        editor.Email = "bob@example.com";
        Assert.NotNull(await editor.SaveQuoteAsync(true));
        await editor.DeclineCommand.ExecuteAsync(null);
        Assert.Equal(("Quote marked declined.", QuoteStatus.Declined), (editor.SuccessMessage, editor.SavedQuote!.Status));
        // Each version keeps its own acceptance: version 1 was accepted; version 2 was issued and
        // then declined.
        Assert.Equal([(1, true), (2, false)], editor.Versions.Select(version => (version.Version, version.AcceptedUtc is not null)));

        window.CloseWithoutPrompt();
    }

    [AvaloniaFact]
    public async Task Quotes_link_to_jobs_a_job_is_created_from_an_accepted_quote_and_the_list_filters_them()
    {
        await SignUpAsync();
        // This draft stays unaccepted, so the list below holds two quotes with different statuses.
        var draft = await NewQuoteAsync();
        (draft.Title, draft.RecipientName) = ("Tap washer", "Carol");
        AddLine(draft, "Washer", 1, 20m);
        await draft.SaveQuoteAsync(false);
        var quote = await IssuedQuoteAsync(accept: true);
        var job = await JobAsync("Cylinder install");

        // Passing true links the job and false removes the link; each result shows in
        // SuccessMessage.
        await quote.SetJobLinkAsync(job, true);
        Assert.Equal(("Job linked.", job.JobId), (quote.SuccessMessage, Assert.Single(quote.Jobs).JobId));
        await quote.SetJobLinkAsync(job, false);
        Assert.Equal(("Job link removed.", 0), (quote.SuccessMessage, quote.Jobs.Count));

        // An archived job is ignored without a request.
        var archived = Ok(await Jobs.SetArchivedAsync(new SetJobArchivedAction { OrganizationId = Org, JobId = job.JobId, ExpectedRevision = job.Revision, Archived = true }));
        // An archived job is skipped. SuccessMessage still holds the previous "Job link removed."
        // and ErrorMessage stays empty, which shows that nothing was attempted.
        await quote.SetJobLinkAsync(archived, true);
        Assert.Equal(("Job link removed.", string.Empty), (quote.SuccessMessage, quote.ErrorMessage));
        Assert.Empty(quote.Jobs);

        // "Create job" prefills a job from the quote; saving it links the two.
        Assert.True(quote.CanCreateJob);
        // A job editor with a no-op completion callback, filled from the accepted quote's title
        // and recipient.
        var created = new JobEditorViewModel(Jobs, Get<OrganizationSessionStore>(), () => Task.CompletedTask, customers: Get<ICustomersClientService>());
        created.InitializeFromQuote(quote.SavedQuote!);
        Assert.Equal(("Hot water cylinder replacement", "Ada"), (created.Title, created.CustomerEntryText));
        (created.Description, created.Date, created.AppointmentTime) = ("Install", DateTime.Today.AddDays(2), TimeSpan.FromHours(9));
        await created.SaveCommand.ExecuteAsync(null);
        Assert.True(created.IsSaved, created.ErrorMessage);
        // The job's save created the link on the server, so the quote shows it only after a
        // reload.
        await quote.ReloadAsync();
        Assert.Equal([created.JobId], quote.Jobs.Select(row => row.JobId));

        var list = Get<QuoteListViewModel>();
        await list.RefreshAsync();
        Assert.Equal(2, list.Items.Count);
        // The status filter applies asynchronously; only the accepted quote should remain.
        list.Statuses.Select([(int)QuoteStatus.Accepted]);
        await Until(() => !list.IsBusy && list.Items.Count == 1, "the status filter applies");
        Assert.Equal(quote.QuoteId, list.Items[0].QuoteId);
        list.ShowStatus(0);
        list.Search = "washer";
        // After ShowStatus(0) the search has to reach the draft "Tap washer", so the accepted-only
        // filter no longer limits the list.
        await Until(() => !list.IsBusy && list.Items.Count == 1 && list.Items[0].Title == "Tap washer", "the search applies");
        var related = Get<QuoteListViewModel>();
        // With SourceJob set, a second list shows only quotes linked to that job.
        related.SourceJob = created.SavedJob;
        await related.RefreshAsync();
        Assert.Equal(quote.QuoteId, Assert.Single(related.Items).QuoteId);
    }

    /// <summary>A new invoice editor as the invoices list opens it, with two lines, 200.00 in all, for Carol.</summary>
    private static async Task<(InvoiceEditorWindow Window, InvoiceEditorViewModel Model)> StandaloneInvoiceAsync(Window host)
    {
        // Opens the editor as a user would, from the list's button, and takes its view model from
        // the window's DataContext.
        Click(host, "Create invoice");
        var window = await OwnedAsync<InvoiceEditorWindow>(host);
        var model = (InvoiceEditorViewModel)window.DataContext!;
        // Pricing loads after the window opens; waiting for the currency keeps line edits from
        // racing that load.
        await Until(() => model.CurrencyCode == "NZD", "pricing loads");
        (model.Title, model.RecipientName) = ("Fence repair", "Carol");
        AddLine(model, "Posts", 4, 25m);
        // Totals traced: 4 × 25 + 2 × 50 = 200.00.
        AddLine(model, "Labour", 2, 50m);
        return (window, model);
    }

    private static async Task<Window> InvoiceListAsync()
    {
        var view = new JobTracker.Client.Avalonia.Views.Invoices.InvoicesView();
        // ConfigureMain sets up the view for use, and the wait below expects it to end with an
        // InvoiceListViewModel as DataContext.
        view.ConfigureMain();
        var host = new Window { Content = view };
        host.Show();
        // The property pattern waits for both the right DataContext type and the end of the first
        // load.
        await Until(() => view.DataContext is InvoiceListViewModel { IsLoading: false }, "the invoice list loads");
        return host;
    }

    [AvaloniaFact]
    public async Task Invoices_are_created_standalone_from_a_quote_version_and_from_completed_work()
    {
        await SignUpAsync();
        var host = await InvoiceListAsync();
        var (standalone, model) = await StandaloneInvoiceAsync(host);
        // An explicit due date 20 days out is saved unchanged on the draft.
        model.DueDate = DateTime.Today.AddDays(20);
        Assert.True(await model.SaveAsync());
        Assert.Equal(("Invoice saved.", InvoiceStatus.Draft, 200m, DateOnly.FromDateTime(DateTime.Today.AddDays(20))),
            (model.SuccessMessage, model.SavedInvoice!.Status, model.SavedInvoice.Total, model.SavedInvoice.DueDate));
        standalone.CloseWithoutPrompt();

        // From an issued quote version: saving records the customer's acceptance with the invoice.
        var quote = await IssuedQuoteAsync(accept: false);
        var quoteWindow = new QuoteEditorWindow(quote);
        quoteWindow.Show();
        Click(quoteWindow, "Create invoice");
        var fromQuote = await OwnedAsync<InvoiceEditorWindow>(quoteWindow);
        var invoice = (InvoiceEditorViewModel)fromQuote.DataContext!;
        // An invoice from an issued but unaccepted quote version takes that version's 1,561.50 and
        // needs acceptance before it is saved.
        Assert.Equal((true, true, 1561.50m), (invoice.QuoteSourced, invoice.RequiresAcceptance, invoice.Totals.Total));
        // acceptSource: true records the customer's acceptance of the quote together with the
        // invoice.
        Assert.True(await invoice.SaveAsync(acceptSource: true));
        Assert.Equal([(InvoiceLinkKind.Quote, (int?)1)], invoice.Links.Select(link => (link.Kind, link.QuoteVersion)));
        // The quote editor updates on its own; polling waits for both the accepted status and the
        // invoice number on version 1.
        await Until(() => quote.SavedQuote!.Status == QuoteStatus.Accepted && quote.Versions[0].ActiveInvoiceNumber is not null, "the quote shows its acceptance and invoice");
        fromQuote.CloseWithoutPrompt();

        // The checked mistakes: a quote changed since it was read, and one with no usable version.
        var stale = await Invoices.PrepareAsync(new PrepareInvoiceRequest { OrganizationId = Org, Source = new(InvoiceLinkKind.Quote, quote.QuoteId, quote.Revision - 1) });
        Assert.Equal("The quote changed. Refresh it before creating an invoice.", stale.ErrorMessage);
        await quote.ReviseCommand.ExecuteAsync(null);
        await quote.SaveQuoteAsync(true);
        await quote.DeclineCommand.ExecuteAsync(null);
        // The last version, version 2, is declined, so no invoice can be made from it.
        quote.SelectedVersion = quote.Versions[^1];
        Click(quoteWindow, "Create invoice");
        // The refusal lands in the quote editor's ErrorMessage asynchronously, so the test waits
        // for it.
        await Until(() => quote.ErrorMessage.Length > 0, "the invoice is refused");
        Assert.Equal("Choose an accepted or unexpired issued quote version before creating an invoice.", quote.ErrorMessage);
        quoteWindow.CloseWithoutPrompt();

        // From completed work on a job that drew on an accepted quote.
        var accepted = await IssuedQuoteAsync(accept: true);
        var job = await JobAsync("Cylinder install");
        await accepted.SetJobLinkAsync(job, true);
        // Rereads the job so the ExpectedRevision sent with the status change is the server's
        // latest.
        job = Ok(await Jobs.GetAsync(new GetJobRequest { OrganizationId = Org, JobId = job.JobId }));
        var completion = Guid.CreateVersion7();
        job = Ok(await Jobs.SetStatusAsync(new SetJobStatusAction
        {
            OrganizationId = Org, JobId = job.JobId, ExpectedRevision = job.Revision, Status = JobStatus.Completed,
            Completion = new JobCompletionInputDto { CompletionId = completion, WorkDone = "Installed", PerformedBy = "Ada Lovelace" }
        }));
        // The origin names the job's current revision and the completion just recorded, so the
        // invoice draws on that work.
        var origin = new InvoiceOriginDto(InvoiceLinkKind.Job, job.JobId, job.Revision, CompletionId: completion);
        var work = InvoiceEditor();
        // The editor takes the prepared draft for review before anything is saved.
        work.ReviewSource(origin, Ok(await Invoices.PrepareAsync(new PrepareInvoiceRequest { OrganizationId = Org, Source = origin })));
        Assert.True(await work.SaveAsync(), work.ErrorMessage);
        // Its charges stay fixed to the quote version the work drew on.
        Assert.Equal((completion, 1561.50m, false), (work.SavedInvoice!.CompletionId, work.SavedInvoice.Total, work.CanBeginEdit));
        // Order sorts the kinds, so the check does not depend on the order in which links are
        // returned.
        Assert.Equal([InvoiceLinkKind.Job, InvoiceLinkKind.Quote], work.Links.Select(link => link.Kind).Order());
        host.Close();
    }

    [AvaloniaFact]
    public async Task An_invoice_is_issued_through_its_save_menu_and_a_void_one_prints_its_credit_note()
    {
        await SignUpAsync();
        var host = await InvoiceListAsync();
        var (window, model) = await StandaloneInvoiceAsync(host);
        Choose(window);
        // Without an email address the primary action is refused; the message names both
        // alternatives.
        Assert.Equal(("Enter a recipient email address or choose Save invoice or " + DocumentSaveButton.PrintLabel + ".", false), (model.ErrorMessage, model.IsSaved));

        Choose(window, "Save invoice");
        await Until(() => model.IsSaved, "the draft is saved");
        Choose(window, DocumentSaveButton.PrintLabel);
        (await OwnedAsync<DocumentPreviewWindow>(window)).Close();
        // Printing issues the invoice. Since the draft had no due date, issuing set it 14 days
        // from today.
        Assert.Equal(("Invoice issued.", InvoiceStatus.Unpaid, DateOnly.FromDateTime(DateTime.Today.AddDays(14))),
            (model.SuccessMessage, model.SavedInvoice!.Status, model.SavedInvoice.DueDate));

        // The first click only starts the void; with no reason yet it cannot be applied.
        Click(window, "Void invoice");
        Assert.False(model.CanApplyCorrection);
        model.CorrectionReason = "Customer cancelled";
        // The second click, now with a reason, applies the void, which completes asynchronously.
        Click(window, "Void invoice");
        await Until(() => model.SavedInvoice!.Status == InvoiceStatus.Void, "the invoice is voided");
        Assert.Equal(("Invoice voided.", true), (model.SuccessMessage, model.HasCreditNote));
        // Once voided, the invoice offers its credit note, which opens in another preview window.
        Click(window, "Credit note / PDF");
        (await OwnedAsync<DocumentPreviewWindow>(window)).Close();
        window.CloseWithoutPrompt();
        host.Close();
    }

    [AvaloniaFact]
    public async Task Payments_are_recorded_corrected_and_reversed_balances_follow_InvoiceRules_and_the_list_filters_them()
    {
        await SignUpAsync();
        var host = await InvoiceListAsync();
        // The list's view model is read from the hosted view so the test can reload and filter it
        // later.
        var list = (InvoiceListViewModel)((Control)host.Content!).DataContext!;
        var (window, model) = await StandaloneInvoiceAsync(host);
        Assert.True(await model.SaveAsync());
        Assert.True(await model.ChangeAsync(InvoiceAction.Issue));

        // Record stays disabled above the balance or below a cent.
        (model.PaymentAmount, model.PaymentDate, model.PaymentReference) = (200.01m, new DateTime(2025, 2, 3), "EFT 8812");
        var aboveBalance = model.CanSubmitPayment;
        model.PaymentAmount = 10.005m;
        Assert.Equal((false, false), (aboveBalance, model.CanSubmitPayment));
        model.PaymentAmount = 50m;
        Click(window, "Record payment");
        await Until(() => model.Payments.Count == 1, "the payment is recorded");
        // Paying 50 leaves 200 − 50 = 150 and makes the invoice partly paid.
        Assert.Equal(("Payment recorded.", InvoiceStatus.PartlyPaid, 150m), (model.SuccessMessage, model.SavedInvoice!.Status, model.SavedInvoice.Balance));
        // An invoice with a recorded payment can no longer be deleted.
        Assert.False(model.CanDelete);

        // Correct it to 80.00; a blank reason keeps Apply disabled.
        Click(window, "Correct payment");
        // Correcting loads the recorded receipt's 50 into the payment fields.
        Assert.Equal((true, 50m), (model.EditingReceipt, model.PaymentAmount));
        (model.PaymentAmount, model.CorrectionReason) = (80m, " ");
        Assert.False(model.CanApplyCorrection);
        model.CorrectionReason = "Wrong amount keyed";
        Click(window, "Save correction");
        await Until(() => model.SuccessMessage == "Payment corrected.", "the payment is corrected");
        // After the correction the balance is 200 − 80 = 120.
        Assert.Equal((120m, 80m), (model.SavedInvoice!.Balance, model.AmountPaid));

        // As with voiding, the first click starts the reversal and the second applies it once a
        // reason is set.
        Click(window, "Reverse payment");
        model.CorrectionReason = "Bounced";
        Click(window, "Reverse payment");
        await Until(() => model.SuccessMessage == "Payment reversed.", "the payment is reversed");
        // Reversing the one payment restores the full 200 balance and the unpaid status.
        Assert.Equal((InvoiceStatus.Unpaid, 200m), (model.SavedInvoice!.Status, model.SavedInvoice.Balance));

        // Fills the payment amount with the outstanding balance, so recording it pays the invoice
        // in full.
        model.UseOutstandingBalance();
        Click(window, "Record payment");
        await Until(() => model.SavedInvoice!.Status == InvoiceStatus.Paid && model.FinalAmount == 0m, "the invoice is paid");
        window.CloseWithoutPrompt();

        // A draft is deleted; the list no longer shows it.
        var (draftWindow, draft) = await StandaloneInvoiceAsync(host);
        var deleted = false;
        draft.Deleted += () => deleted = true;
        // && stops at the first failure, so the delete runs only after a successful save, and the
        // Deleted event must have fired.
        Assert.True(await draft.SaveAsync() && await draft.ChangeAsync(InvoiceAction.Delete) && deleted);
        draftWindow.CloseWithoutPrompt();

        await list.ReloadAsync();
        // Only the paid invoice is left, because the draft was deleted.
        Assert.Equal([InvoiceStatus.Paid], list.Items.Select(row => row.Status));
        list.Statuses.Select([(int)InvoiceStatus.Unpaid]);
        // The one remaining invoice is paid, so an unpaid-only filter leaves nothing.
        await Until(() => !list.IsLoading && list.Items.Count == 0, "the status filter applies");
        list.ShowStatus(0);
        list.Search = "fence";
        // "fence" matches the paid invoice's title "Fence repair".
        await Until(() => !list.IsLoading && list.Items.Count == 1, "the search applies");
        host.Close();
    }

    [AvaloniaFact]
    public async Task A_change_made_elsewhere_blocks_the_stale_editor_until_it_reloads_and_a_paid_source_stays_linked()
    {
        await SignUpAsync();
        var quote = await IssuedQuoteAsync(accept: false);
        // A second editor on the same saved quote; accepting there makes the first editor stale.
        var other = new QuoteEditorViewModel(Get<IQuotesClientService>(), Get<IInventoryClientService>(), Get<ICustomersClientService>(),
            Get<OrganizationSessionStore>(), () => Task.CompletedTask, quote.SavedQuote, connection: Get<ConnectionAccessState>());
        await other.AcceptCommand.ExecuteAsync(null);
        await quote.DeclineCommand.ExecuteAsync(null);
        // The stale decline is refused: the editor flags remote changes and blocks further actions
        // until it reloads.
        Assert.Equal(("This quote changed elsewhere. Reload it and try again.", true, false), (quote.ErrorMessage, quote.HasRemoteChanges, quote.CanAct));
        await quote.ReloadAsync();
        Assert.Equal((QuoteStatus.Accepted, false, true), (quote.SavedQuote!.Status, quote.HasRemoteChanges, quote.CanInvoice));

        // The origin names quote version 1 at the quote's current revision.
        var origin = new InvoiceOriginDto(InvoiceLinkKind.Quote, quote.QuoteId, quote.Revision, 1);
        var first = InvoiceEditor();
        first.ReviewSource(origin, Ok(await Invoices.PrepareAsync(new PrepareInvoiceRequest { OrganizationId = Org, Source = origin })));
        Assert.True(await first.SaveAsync());
        Assert.True(await first.ChangeAsync(InvoiceAction.Issue));
        // Opened on the issued invoice before the payment below, so its copy becomes stale.
        var second = InvoiceEditor(first.SavedInvoice);
        (first.PaymentAmount, first.PaymentReference) = (100m, "Deposit");
        Assert.True(await first.ChangeAsync(InvoiceAction.RecordPayment));
        second.BeginCorrection(InvoiceAction.Void);
        second.CorrectionReason = "Duplicate";
        // The stale editor's void is refused and nothing is changed.
        Assert.False(await second.ChangeAsync(InvoiceAction.Void));
        Assert.Equal(("This invoice changed elsewhere. Reload it and try again.", true), (second.ErrorMessage, second.HasRemoteChanges));
        await second.ReloadAsync();
        // After reloading, the balance is 1561.50 − 100 = 1461.50.
        Assert.Equal((InvoiceStatus.PartlyPaid, 1461.50m), (second.SavedInvoice!.Status, second.SavedInvoice.Balance));

        // With a payment recorded, the source quote version can no longer be detached.
        var source = second.Links.Single(link => link.Kind == InvoiceLinkKind.Quote);
        // With a payment recorded, the quote link cannot be detached. The attempt below leaves no
        // error and the payment still in place.
        Assert.False(second.CanDetachLink(source));
        await second.SetLinkAsync(source, false);
        Assert.Equal((string.Empty, 1), (second.ErrorMessage, second.SavedInvoice.Payments.Count));
    }
}

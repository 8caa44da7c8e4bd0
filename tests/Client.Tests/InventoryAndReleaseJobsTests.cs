/*
 * Runs the client's inventory and release view models end to end against the in-process test
 * server, through the shared Session helpers. The inventory helpers build on each other.
 * OrganizationAsync signs up and waits until the selected organization stops changing.
 * InventoryAsync then saves pricing settings and initializes the inventory view. OpenCreateAsync
 * and CreateAsync capture the editor the inventory raises through EditorRequested, and Movement
 * and RecordAsync drive the stock movement draft the editor raises through MovementRequested. The
 * release tests sign in as the server's one configured release administrator to import, publish
 * and withdraw releases, and then check for updates as an ordinary user.
 */
using System.Security.Cryptography;
using System.Text;
using Avalonia.Headless.XUnit;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Auth.Interfaces;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Diagnostics;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.Services.Releases;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Client.Core.ViewModels.Releases;
using JobTracker.Shared.DTOs.Releases;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Validation;
using JobTracker.Tests.Client.Harness;

namespace JobTracker.Tests.Client;

/// <summary>Catalogue, stock, pricing and tax; updates and release administration.</summary>
public class InventoryAndReleaseJobsTests
{
    /// <summary>
    /// Signs up with a new organization and waits out the organization reload that the server's access event may
    /// start after the create, which replaces the selected organization that in-flight saves compare against.
    /// </summary>
    private static async Task OrganizationAsync(string organization)
    {
        // The organization returned here is the one CreateAsync just made selected; a reload
        // started by the server's event may still replace that object afterwards.
        var session = await Session.SignUpWithOrganizationAsync("Grace Hopper", organization);
        // Loops until the same Selected reference is seen on four checks in a row, 50 ms apart, so
        // at least about 200 ms of stability. If a reload swaps the object after the second check,
        // the count drops back to 0 and the wait starts over.
        for (var (selected, still) = (session.Selected, 0); still < 4; still = ReferenceEquals(selected, session.Selected) ? still + 1 : 0)
        {
            // The value read before the delay is what the next check compares against, so any
            // replacement during the delay resets the count.
            selected = session.Selected;
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Leaves the organization priced in the given currency, default NZD, and charging tax under a
    /// tax number. The inventory view is initialized only after that save, so it starts past the
    /// setup state.
    /// </summary>
    private static async Task<InventoryViewModel> InventoryAsync(string organization, string currency = "NZD")
    {
        await OrganizationAsync(organization);
        var settings = Session.Get<InventorySettingsViewModel>();
        // The refresh loads the organization's current settings before they are edited, as the
        // settings screen does.
        await settings.RefreshAsync();
        settings.CurrencyCode = currency;
        settings.ChargeTax = true;
        settings.TaxNumber = "123-456-789";
        await settings.SaveCommand.ExecuteAsync(null);
        // "Saved" is the status the settings model reports on success; checking it stops later
        // steps from running against an unconfigured organization.
        Assert.Equal("Saved", settings.StatusMessage);
        var inventory = Session.Get<InventoryViewModel>();
        await inventory.InitializeAsync();
        return inventory;
    }

    /// <summary>"Create item" in the inventory view, filled in and saved in the editor it opens.</summary>
    private static async Task<CatalogueEditorViewModel> CreateAsync(InventoryViewModel inventory, string name, CatalogueItemKind kind,
        decimal price, decimal opening = 0, decimal? reorderAt = null, decimal? restockTo = null)
    {
        // OpenCreateAsync yields null when the inventory refuses to open an editor, as it does
        // before a currency is set, so this assert fails fast in that case.
        var editor = await OpenCreateAsync(inventory);
        Assert.NotNull(editor);
        editor.Name = name;
        // Single throws unless the editor offers exactly one choice for this kind.
        editor.Kind = editor.Kinds.Single(choice => choice.Value == kind);
        editor.Unit = "each";
        editor.SellingPrice = price;
        editor.OpeningQuantity = opening;
        editor.ReorderAt = reorderAt;
        editor.RestockTo = restockTo;
        await editor.SaveCommand.ExecuteAsync(null);
        // IsSaved is false when validation or the server rejects the item, and ErrorMessage then
        // gives the reason.
        Assert.True(editor.IsSaved, editor.ErrorMessage);
        return editor;
    }

    /// <summary>
    /// Returns the editor that CreateCommand raises, or null when none is raised. The handler is
    /// detached right after the command, so later raises do not overwrite this local.
    /// </summary>
    private static async Task<CatalogueEditorViewModel?> OpenCreateAsync(InventoryViewModel inventory)
    {
        CatalogueEditorViewModel? editor = null;
        void Opened(CatalogueEditorViewModel opened) => editor = opened;
        inventory.EditorRequested += Opened;
        await inventory.CreateCommand.ExecuteAsync(null);
        inventory.EditorRequested -= Opened;
        return editor;
    }

    /// <summary>
    /// AdjustCommand runs synchronously and raises MovementRequested while it runs, so the draft is
    /// already captured when Execute returns. The draft comes back unsaved, so callers can inspect
    /// ResultDisplay or a failed save first.
    /// </summary>
    private static StockMovementViewModel Movement(CatalogueEditorViewModel editor, StockMovementKind kind, decimal quantity, string reason)
    {
        StockMovementViewModel? draft = null;
        void Requested(StockMovementViewModel opened) => draft = opened;
        editor.MovementRequested += Requested;
        editor.AdjustCommand.Execute(null);
        editor.MovementRequested -= Requested;
        Assert.NotNull(draft);
        draft.SelectedKind = draft.Kinds.Single(choice => choice.Value == kind);
        draft.Quantity = quantity;
        draft.Reason = reason;
        return draft;
    }

    /// <summary>
    /// Saves the movement and requires an empty error. It then closes the movement through the
    /// editor, as the overdraw case in the stock test also does after its failed save.
    /// </summary>
    private static async Task RecordAsync(CatalogueEditorViewModel editor, StockMovementKind kind, decimal quantity, string reason)
    {
        var draft = Movement(editor, kind, quantity, reason);
        await draft.SaveCommand.ExecuteAsync(null);
        Assert.True(string.IsNullOrEmpty(draft.ErrorMessage), draft.ErrorMessage);
        await editor.CloseMovementAsync();
    }

    /// <summary>
    /// Before any pricing settings exist, the inventory reports NeedsSetup and refuses to open a
    /// create editor. Saving the default settings straight after a refresh is enough to clear that.
    /// </summary>
    [AvaloniaFact]
    public async Task Catalogue_items_are_created_edited_archived_and_restored()
    {
        await OrganizationAsync("Cylinder Supplies");
        var unconfigured = Session.Get<InventoryViewModel>();
        await unconfigured.InitializeAsync();
        Assert.True(unconfigured.NeedsSetup);
        Assert.Null(await OpenCreateAsync(unconfigured));
        Assert.Equal("Choose a currency in Organisation settings → Pricing and inventory first.", unconfigured.ErrorMessage);

        var settings = Session.Get<InventorySettingsViewModel>();
        await settings.RefreshAsync();
        Assert.True(settings.CanSave);
        await settings.SaveCommand.ExecuteAsync(null);
        var inventory = Session.Get<InventoryViewModel>();
        await inventory.InitializeAsync();
        Assert.False(inventory.NeedsSetup);

        var cylinder = await OpenCreateAsync(inventory);
        Assert.NotNull(cylinder);
        cylinder.Name = "180 L hot water cylinder";
        cylinder.Code = "HWC-180";
        cylinder.CostPrice = 980;
        cylinder.SellingPrice = 1450;
        cylinder.OpeningQuantity = 4;
        cylinder.ReorderAt = 3;
        // ReorderAt 3 with RestockTo 1 is rejected; the swapped pair (1 and 3) is accepted below.
        cylinder.RestockTo = 1;
        await cylinder.SaveCommand.ExecuteAsync(null);
        Assert.False(cylinder.IsSaved);
        Assert.StartsWith("Use nonnegative restocking quantities", cylinder.ErrorMessage);
        cylinder.ReorderAt = 1;
        cylinder.RestockTo = 3;
        await cylinder.SaveCommand.ExecuteAsync(null);
        Assert.True(cylinder.IsSaved, cylinder.ErrorMessage);
        // Unit is left unset here, and the quantity shows as EA, whereas the items made through
        // CreateAsync use "each".
        Assert.Equal("4 EA in stock", cylinder.QuantityDisplay);
        await CreateAsync(inventory, "Labour", CatalogueItemKind.Service, 95);
        await CreateAsync(inventory, "Compression fitting 15 mm", CatalogueItemKind.NonStockProduct, 12.5m);
        // The list is in name order, not creation order: the cylinder, the labour and the fitting
        // were created in that order.
        Assert.Equal(["180 L hot water cylinder", "Compression fitting 15 mm", "Labour"], inventory.Items.Select(row => row.Name));

        cylinder.BeginEditCommand.Execute(null);
        // Once saved, an item's kind can no longer be changed.
        Assert.False(cylinder.CanChangeType);
        cylinder.SellingPrice = 1500;
        await cylinder.SaveCommand.ExecuteAsync(null);
        // The inventory row picks up the new price without the inventory being initialized again.
        Assert.Equal(1500, inventory.Items.Single(row => row.Item.ItemId == cylinder.ItemId).Item.Details.SellingPrice);
        await cylinder.InitializeAsync();
        // History is newest first. The opening quantity of 4 was recorded as a "Stock received"
        // entry between creation and the update.
        Assert.Equal(["Item updated", "Stock received", "Item created"], cylinder.History.Select(entry => entry.Heading));

        // An archived item leaves the default list; StatusFilter 1 with a search lists only the
        // archived labour item.
        await inventory.SetArchivedAsync(inventory.Items.Single(row => row.Name == "Labour"));
        Assert.DoesNotContain(inventory.Items, row => row.Name == "Labour");
        inventory.StatusFilter = 1;
        await inventory.SearchChangedCommand.ExecuteAsync(null);
        var archived = Assert.Single(inventory.Items);
        Assert.Equal("Archived", archived.Status);
        CatalogueEditorViewModel? labour = null;
        inventory.EditorRequested += opened => labour = opened;
        await inventory.OpenAsync(archived);
        // Opening an archived item gives an editor whose archive action reads "Restore". Running
        // it clears IsArchived and empties the archived-only list.
        Assert.Equal("Restore", labour?.ArchiveLabel);
        await labour!.ArchiveOrRestoreCommand.ExecuteAsync(null);
        Assert.False(labour.IsArchived);
        Assert.Empty(inventory.Items);
    }

    [AvaloniaFact]
    public async Task Stock_movements_change_levels_history_and_the_dashboard()
    {
        var inventory = await InventoryAsync("Stock Movements Ltd");
        var dashboard = Session.Get<InventoryDashboardViewModel>();
        // Opening stock of 4, reorder at 1 and restock to 3; the valve has 2 in stock and no
        // thresholds.
        var cylinder = await CreateAsync(inventory, "180 L hot water cylinder", CatalogueItemKind.StockedProduct, 1450, 4, 1, 3);
        var valve = await CreateAsync(inventory, "Tempering valve", CatalogueItemKind.StockedProduct, 85, 2);

        // The preview already shows 4 − 10 = −6 before saving, and the save is then refused
        // because stock cannot go below zero.
        var overdraw = Movement(cylinder, StockMovementKind.Used, 10, "Installed at 12 Ada Street");
        Assert.Equal("After this change: -6 each", overdraw.ResultDisplay);
        await overdraw.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Enter a valid quantity and reason. Stock cannot go below zero.", overdraw.ErrorMessage);
        await cylinder.CloseMovementAsync();

        // 4 + 2 = 6. The history entry records the change as "4 → 6 (+2)" with its reason.
        await RecordAsync(cylinder, StockMovementKind.Received, 2, "Supplier delivery 4471");
        Assert.Equal("6 each in stock", cylinder.QuantityDisplay);
        var received = cylinder.History.First();
        Assert.Equal(("Stock received", "4 → 6 (+2)", "Supplier delivery 4471"), (received.Heading, received.StockSummary, received.Reason));

        // The cylinder drops 6 − 5 = 1, which is its reorder level. The valve is adjusted 2 − 2 =
        // 0.
        await RecordAsync(cylinder, StockMovementKind.Used, 5, "Two installs");
        await RecordAsync(valve, StockMovementKind.Adjustment, -2, "Stock count: none on the shelf");
        Assert.Equal("0 each in stock", valve.QuantityDisplay);
        await dashboard.RefreshLiveAsync();
        // This gives one low-stock item (the cylinder at 1) and one out-of-stock item (the valve
        // at 0). The LowStock section then lists only the cylinder.
        Assert.Equal((1L, 1L), (dashboard.LowStock.Count, dashboard.OutOfStock.Count));
        await inventory.ShowDashboardSectionAsync(InventoryStockFilter.LowStock);
        Assert.Equal("1 each", Assert.Single(inventory.Items).Quantity);
    }

    [AvaloniaFact]
    public async Task Pricing_and_tax_settings_are_used_by_catalogue_quotes_and_invoices()
    {
        await OrganizationAsync("Tax Settings Ltd");
        var settings = Session.Get<InventorySettingsViewModel>();
        await settings.RefreshAsync();
        // A fresh organization has no saved pricing settings.
        Assert.False(settings.IsConfigured);
        settings.CurrencyCode = "AUD";
        settings.ChargeTax = true;
        settings.TaxLabel = "VAT";
        // With tax charged, no tax number blocks saving. A 150 % rate also blocks it once the
        // number is filled in, and 10 % is accepted.
        Assert.False(settings.CanSave);
        settings.TaxNumber = "AU 51 824 753 556";
        settings.TaxRate = 150;
        Assert.False(settings.CanSave);
        settings.TaxRate = 10;
        settings.DisplayTaxBasis = PriceTaxBasis.TaxInclusive;
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Saved", settings.StatusMessage);
        Assert.True(settings.IsConfigured);

        var inventory = Session.Get<InventoryViewModel>();
        await inventory.InitializeAsync();
        var editor = await OpenCreateAsync(inventory);
        Assert.NotNull(editor);
        Assert.Equal(("AUD", "VAT", true), (editor.CurrencyCode, editor.TaxLabel, editor.CanChoosePriceBasis));
        editor.Name = "Heat pump";
        editor.SellingPrice = 2200;
        editor.SellingBasis = PriceTaxBasis.TaxInclusive;
        editor.OpeningQuantity = 1;
        await editor.SaveCommand.ExecuteAsync(null);
        var row = Assert.Single(inventory.Items);
        // 2200 entered tax-inclusive at 10 % is stored as 2200 / 1.1 = 2000.00 exclusive. The row
        // shows both amounts in AUD.
        Assert.Equal(("AUD 2000.00", "AUD 2200.00"), (row.SellingPrice, row.InclusiveSellingPrice));

        // The quote and invoice editors are built with their constructors rather than taken from
        // the container. The quote's save callback does nothing here.
        var quote = new QuoteEditorViewModel(Session.Get<IQuotesClientService>(), Session.Get<IInventoryClientService>(),
            Session.Get<ICustomersClientService>(), Session.Get<OrganizationSessionStore>(), () => Task.CompletedTask, connection: Session.Get<ConnectionAccessState>());
        await quote.RefreshPricingAsync();
        // Both editors read back the organization's currency, tax label and rate after
        // RefreshPricingAsync.
        Assert.Equal(("AUD", "VAT", 10m, true), (quote.CurrencyCode, quote.TaxLabel, quote.TaxRate, quote.TaxRegistered));
        var invoice = new InvoiceEditorViewModel(Session.Get<IInvoicesClientService>(), Session.Get<IInventoryClientService>(),
            Session.Get<ICustomersClientService>(), Session.Get<OrganizationSessionStore>(), Session.Get<ConnectionAccessState>());
        await invoice.RefreshPricingAsync();
        Assert.Equal(("AUD", "VAT", 10m), (invoice.CurrencyCode, invoice.TaxLabel, invoice.TaxRate));

        // The stock a quote needs is checked against the catalogue: 3 heat pumps wanted, 1 on hand.
        quote.AddCustomLineCommand.Execute(null);
        var line = Assert.Single(quote.Lines);
        // A catalogue search for "heat" must find exactly one item, the heat pump, which is then
        // bound to the line.
        var found = Assert.Single(await line.SuggestCatalogue!("heat", CancellationToken.None));
        line.SelectCatalogue!(line, found);
        line.Quantity = 3;
        quote.Title = "Heat pump installation";
        Assert.True(await quote.SaveQuoteAsync(false) is not null, quote.ErrorMessage);
        var need = Assert.Single(quote.StockRequirements);
        // 3 wanted against 1 on hand gives 3 − 1 = 2 short.
        Assert.Equal(("Heat pump", "2 short", "3 EA needed · 1 EA in stock"), (need.Description, need.Status, need.Summary));
    }

    // ---- Releases ----

    /// <summary>A toolkit manifest (schema 2) with one package per platform, as the release toolkit writes it.</summary>
    private static DesktopReleaseManifestDto Manifest(string version, int build) => new()
    {
        SchemaVersion = DesktopReleaseManifestDto.CurrentSchemaVersion,
        Bundle = new()
        {
            Version = version, Build = build,
            Packages = ReleasePlatforms.All.Select(platform => new ReleasePackageDto
            {
                Platform = platform, FileName = ReleaseRules.FileName(version, build, platform), Size = 4096 + build,
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(platform + version)))
            }).ToArray()
        }
    };

    /// <summary>
    /// Signs in as the server's configured release administrator. The account is created through
    /// sign-up only when sign-in fails, because an earlier test in the same process may already
    /// have registered it.
    /// </summary>
    private static async Task AdministratorAsync()
    {
        await Session.Get<IAuthSessionService>().SignOutAsync();
        if (!(await Session.Get<IAuthSessionService>().SignInAsync(TestServer.ReleaseAdministrator, Session.Password, false)).IsAuthenticated)
            await Session.SignUpAsync("Release Admin", TestServer.ReleaseAdministrator);
        Assert.True(Session.Get<UserSessionStore>().IsAdministrator);
    }

    /// <summary>
    /// Loads the release list, imports a generated manifest and sets the notes. It then saves with
    /// publish set to true and requires the published message.
    /// </summary>
    private static async Task<ReleaseAdminViewModel> PublishAsync(string version, int build, string notes)
    {
        var admin = Session.Get<ReleaseAdminViewModel>();
        await admin.LoadAsync(CancellationToken.None);
        Assert.True(admin.ImportManifest(Manifest(version, build)), admin.Message);
        admin.Notes = notes;
        await admin.SaveAsync(true, CancellationToken.None);
        Assert.Equal("Release published.", admin.Message);
        return admin;
    }

    [AvaloniaFact]
    public async Task Administrator_imports_saves_publishes_and_withdraws_releases()
    {
        // An ordinary account is refused on load with the administrator-access message.
        await Session.SignUpAsync("Ordinary User");
        var denied = Session.Get<ReleaseAdminViewModel>();
        await denied.LoadAsync(CancellationToken.None);
        Assert.Equal("Platform administrator access is required.", denied.Message);

        await AdministratorAsync();
        var admin = Session.Get<ReleaseAdminViewModel>();
        await admin.LoadAsync(CancellationToken.None);
        Assert.True(admin.DownloadsConfigured);
        var broken = Manifest("1.8.0", 180);
        // Three broken manifests are rejected: schema version 1, one platform package missing, and
        // build 181 with package names generated for build 180. The last rejection leaves the
        // message checked below.
        Assert.False(admin.ImportManifest(broken with { SchemaVersion = 1 }));
        Assert.False(admin.ImportManifest(broken with { Bundle = broken.Bundle with { Packages = broken.Bundle.Packages.Skip(1).ToArray() } }));
        Assert.False(admin.ImportManifest(broken with { Bundle = broken.Bundle with { Build = 181 } }));
        Assert.Equal("Choose a complete desktop release manifest from the JobTracker toolkit.", admin.Message);

        Assert.True(admin.ImportManifest(broken));
        Assert.Equal(("JobTracker v1.8.0", "v1.8.0 · Build 180 · Windows and Linux"), (admin.Title, admin.PackageSummary));
        // An imported release cannot be saved until it has notes.
        Assert.False(admin.CanSave);
        admin.Notes = "Faster job search.";
        await admin.SaveAsync(false, CancellationToken.None);
        Assert.Equal(("Draft saved.", "Draft"), (admin.Message, admin.Selected?.StatusLabel));
        // A saved draft refuses a manifest for a different build.
        Assert.False(admin.ImportManifest(Manifest("1.8.1", 181)));
        Assert.Equal("Choose New release for a different build.", admin.Message);
        // With downloads marked unconfigured, publishing is refused with a message naming the
        // download address setting.
        admin.DownloadsConfigured = false;
        await admin.SaveAsync(true, CancellationToken.None);
        Assert.StartsWith("Set the server's Cloudflare download address", admin.Message);
        admin.DownloadsConfigured = true;
        await admin.SaveAsync(true, CancellationToken.None);
        Assert.Equal(("Release published.", "Published"), (admin.Message, admin.Selected?.StatusLabel));
        // A manifest for a build that already has a published release is refused.
        Assert.False(admin.ImportManifest(Manifest("1.8.0", 180)));

        // Open(null) starts a new release. Version 1.8.0 again, even with a new build 182, is
        // rejected when it is saved.
        admin.Open(null);
        Assert.True(admin.ImportManifest(Manifest("1.8.0", 182)));
        admin.Notes = "Same version again.";
        await admin.SaveAsync(false, CancellationToken.None);
        Assert.Equal("Version 1.8.0 already has a release.", admin.Message);

        var second = await PublishAsync("1.9.0", 190, "Quote printing fixes.");
        // Saving a published release with publish set to false withdraws it. The earlier 1.8.0
        // release stays published.
        await second.SaveAsync(false, CancellationToken.None);
        Assert.Equal(("Release withdrawn.", "Withdrawn"), (second.Message, second.Selected?.StatusLabel));
        Assert.Contains(second.Releases, release => release.Bundle.Build == 180 && release.IsPublished);
    }

    [AvaloniaFact]
    public async Task Updates_check_finds_the_newer_published_release_and_its_notes()
    {
        await AdministratorAsync();
        await PublishAsync("2.0.0", 200, "New dashboard.\nStock counts on every job.");
        var withdrawn = await PublishAsync("2.1.0", 210, "Withdrawn build.");
        await withdrawn.SaveAsync(false, CancellationToken.None);
        Assert.Equal("Release withdrawn.", withdrawn.Message);

        await Session.SignUpAsync("Any User");
        var updates = Session.Get<ReleaseUpdatesViewModel>();
        await updates.CheckAsync(CancellationToken.None);
        Assert.Equal(("A new version is available.", "Update available…"), (updates.Message, updates.MenuLabel));
        // The withdrawn 2.1.0 build is not offered, so the 2.0.0 release and its notes are
        // selected.
        Assert.DoesNotContain(updates.Releases, release => release.Bundle.Build == 210);
        Assert.Equal((200, "New dashboard.\nStock counts on every job."), (updates.Selected?.Bundle.Build, updates.Selected?.Notes));
        // Download fetches the package from the published download origin, which the server replacement does not serve.
        var client = Session.Get<ReleaseClient>();
        // The download address is the server's configured download base plus the package file name
        // that ReleaseRules gives for this client's platform.
        Assert.Equal($"https://downloads.example.com/{ReleaseRules.FileName("2.0.0", 200, client.Platform)}", updates.Selected!.DownloadUrlFor(client.Platform));

        // A client built on the plain-http endpoint below cannot complete the check, and the view
        // model reports its generic connection failure.
        var plainHttp = new ReleaseUpdatesViewModel(new ReleaseClient(new HttpEndpoint(), Session.Get<SupportLog>(), client.Platform), 0);
        await plainHttp.CheckAsync(CancellationToken.None);
        Assert.Equal("Could not check for updates. Check your server connection and try again.", plainHttp.Message);
    }

    /// <summary>A server address without TLS, as a misconfigured preference would give.</summary>
    private sealed class HttpEndpoint : IServerEndpointService
    {
        /// <summary>
        /// The accessors are empty, so subscribers are never notified and the address never
        /// changes.
        /// </summary>
        public event Action<string>? BaseUrlChanged { add { } remove { } }
        public string BaseUrl => "http://localhost/";
        public string WsUrl => "ws://localhost/ws";
        public string? LastManualBaseUrl { get; set; }
        /// <summary>
        /// Load and SetBaseUrl do nothing, and the only candidate address is the fixed http one.
        /// </summary>
        public void Load() { }
        public void SetBaseUrl(string baseUrl) { }
        public IReadOnlyList<string> GetCandidateBaseUrls() => [BaseUrl];
    }
}

/*
 * Runs the real server host in this process on a loopback HTTPS port and checks the rules the
 * client depends on: stale-revision error types, organization access, customer paging, invoice
 * totals and payment states, and device revocation. The Server fixture is shared by the tests in
 * this class and starts the host once. It signs accounts up through the HTTP auth endpoints, using
 * the verification code written to its outbox file, and connects each account as a Device over
 * /ws/. Devices send typed requests through their own ConnectionService, and Ok unwraps a
 * successful response or fails the test with the server's message. Each test signs up its own
 * accounts and creates its own organization.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using CyvaTia.Commands.CommandFlow.DependencyInjection;
using JobTracker.Server;
using JobTracker.Shared.Commands.Requests.Accounts;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.Commands.Requests.Organizations;
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Limits;
using JobTracker.Shared.Networking;
using JobTracker.Shared.Quotes;
using JobTracker.Shared.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TELRATRONet.Base.Client.Enums;
using TELRATRONet.Base.Client.Extensions;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Client.Models;
using TELRATRONet.Base.Client.Services;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using TELRATRONet.Base.Shared.Subscriptions;

namespace Server.Tests;

/// <summary>The server replacement's rules the client relies on, each through its real HTTPS and /ws/ surface on loopback.</summary>
public sealed class ServerRulesTests(ServerRulesTests.Server server) : IClassFixture<ServerRulesTests.Server>
{
    /// <summary>
    /// The UTC date, read once when the type is first used; payment dates and the expected due date
    /// are built from it.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    [Fact]
    public async Task A_stale_revision_is_refused_with_the_type_its_editor_reloads_on_and_a_retry_gets_its_first_answer()
    {
        await using var owner = await server.SignUpAsync("Ada");
        var org = await owner.CreateOrganizationAsync();

        // QuoteEditorViewModel marks the editor stale only on ConcurrencyConflict.
        var quoteId = Guid.NewGuid();
        // Builds a save for one fixed quote id with a chosen expected revision and operation id,
        // so the calls below differ only in those two values.
        SaveQuoteAction Quote(long revision, Guid operation) => new()
        {
            OrganizationId = org, QuoteId = quoteId, OperationId = operation, ExpectedRevision = revision,
            Details = new QuoteDetailsDto { Title = "Fence", CurrencyCode = "NZD", Recipient = new() { Name = "Babbage" }, Lines = [Line(2, 10m)] }
        };
        var firstOperation = Guid.NewGuid();
        // Revision 0 creates the quote.
        var created = Ok(await owner.Send(Quote(0, firstOperation)));
        // Saving at the current revision succeeds and moves the revision up.
        Assert.True(Ok(await owner.Send(Quote(created.Revision, Guid.NewGuid()))).Revision > created.Revision);
        // Sending the now-old revision again is refused as ConcurrencyConflict.
        Assert.Equal(ErrorType.ConcurrencyConflict, (await owner.Send(Quote(created.Revision, Guid.NewGuid()))).Error?.Type);
        // Resending the first operation id returns the answer it first got, at the creating
        // revision, rather than a conflict or a new revision.
        Assert.Equal(created.Revision, Ok(await owner.Send(Quote(0, firstOperation))).Revision);

        // InvoiceEditorViewModel on StateConflict; SavedListPreferences on Concurrency.
        var invoice = await owner.CreateInvoiceAsync(org, [Line(1, 10m)]);
        // Issuing with an expected revision one below the invoice's current one is refused as
        // StateConflict, not ConcurrencyConflict.
        var issue = new ChangeInvoiceAction { OrganizationId = org, InvoiceId = invoice.InvoiceId, OperationId = Guid.NewGuid(), ExpectedRevision = invoice.Revision - 1 };
        Assert.Equal(ErrorType.StateConflict, (await owner.Send(issue)).Error?.Type);
        var preferences = Ok(await owner.Send(new GetPersonalPreferencesRequest { OrganizationId = org }));
        // Saving the fetched preferences once succeeds. Saving the same fetched copy a second time
        // is refused as Concurrency.
        Ok(await owner.Send(new SavePersonalPreferencesAction { OrganizationId = org, Preferences = preferences }));
        Assert.Equal(ErrorType.Concurrency, (await owner.Send(new SavePersonalPreferencesAction { OrganizationId = org, Preferences = preferences })).Error?.Type);
    }

    [Fact]
    public async Task A_signed_in_account_outside_the_organization_is_refused_as_AccessDenied()
    {
        await using var owner = await server.SignUpAsync("Grace");
        var org = await owner.CreateOrganizationAsync();
        var customer = Ok(await owner.Send(NewCustomer(org, "Hopper Ltd")));
        // A second signed-in account that was never added to the owner's organization.
        await using var stranger = await server.SignUpAsync("Mallory");

        var read = await stranger.Send(new GetCustomerRequest { OrganizationId = org, CustomerId = customer.CustomerId });
        var write = await stranger.Send(new SaveCustomerAction
        {
            OrganizationId = org, CustomerId = customer.CustomerId, OperationId = Guid.NewGuid(), ExpectedRevision = customer.Revision,
            Details = new CustomerDetailsDto { Name = "Mallory's" }
        });
        // The subscription asks for the owner's own account topic.
        var subscribe = await stranger.Connection.SendValidatedActionAsync(new SubscribeAction { Topics = [Topics.Account.Root(owner.AccountId)] });
        // The read, the write and the subscribe must each fail with AccessDenied. The owner then
        // still reads the original name, so the refused write changed nothing.
        Assert.All(new CommandResponse[] { read, write, subscribe }, refused => Assert.Equal(ErrorType.AccessDenied, refused.Error?.Type));
        Assert.Equal("Hopper Ltd", Ok(await owner.Send(new GetCustomerRequest { OrganizationId = org, CustomerId = customer.CustomerId })).Details.Name);
    }

    [Fact]
    public async Task Customers_are_searched_sorted_and_paged_25_at_a_time_with_archived_ones_hidden()
    {
        await using var owner = await server.SignUpAsync("Katherine");
        var org = await owner.CreateOrganizationAsync();
        // Creates PageSize + 1 matching names with two-digit numbers, so name order equals number
        // order. The checks below expect page 2 to hold only Harbour 26, which holds when PageSize
        // is 25.
        for (var i = 1; i <= CustomerLimits.PageSize + 1; i++) Ok(await owner.Send(NewCustomer(org, $"Harbour {i:00}")));
        // A name the harbour search must not match.
        Ok(await owner.Send(NewCustomer(org, "Quarry")));
        var archived = Ok(await owner.Send(NewCustomer(org, "Harbour Old")));
        // Archived, so it is left out of the default listing but found by an archived-only search.
        Ok(await owner.Send(new SetCustomerArchivedAction { OrganizationId = org, CustomerId = archived.CustomerId, ExpectedRevision = archived.Revision, Archived = true }));

        // archivedOnly false lists live customers, true lists only archived ones, and null lists
        // both.
        async Task<CustomerPageDto> Page(string search, int page, bool descending = false, bool? archivedOnly = false) =>
            Ok(await owner.Send(new GetCustomersRequest { OrganizationId = org, Search = search, PageNumber = page, SortDescending = descending, Archived = archivedOnly }));
        // The lower-case search still finds the capitalised names.
        var first = await Page("harbour", 1);
        Assert.True(first.HasMore);
        Assert.Equal(Enumerable.Range(1, CustomerLimits.PageSize).Select(i => $"Harbour {i:00}"), first.Items.Select(c => c.Details.Name));
        var second = await Page("harbour", 2);
        Assert.False(second.HasMore);
        Assert.Equal(["Harbour 26"], second.Items.Select(c => c.Details.Name));
        // Descending order puts the highest number first.
        Assert.Equal("Harbour 26", (await Page("harbour", 1, descending: true)).Items[0].Details.Name);
        Assert.Equal(["Harbour Old"], (await Page("harbour", 1, archivedOnly: true)).Items.Select(c => c.Details.Name));
        // No search and both states: 26 Harbour names, Quarry and the archived one make 28 across
        // two pages.
        Assert.Equal(28, (await Page("", 1, archivedOnly: null)).Items.Count + (await Page("", 2, archivedOnly: null)).Items.Count);
    }

    [Fact]
    public async Task An_invoice_is_totalled_by_QuoteCalculation_and_payments_move_it_from_Unpaid_to_PartlyPaid_to_Paid()
    {
        await using var owner = await server.SignUpAsync("Hedy");
        var org = await owner.CreateOrganizationAsync();
        // 3 x 40.00 before tax and 57.50 including 15% tax: net 170.00, tax 25.50.
        QuoteLineDto[] lines = [Line(3, 40m), Line(1, 57.50m) with { TaxBasis = PriceTaxBasis.TaxInclusive }];
        var draft = await owner.CreateInvoiceAsync(org, lines);
        // The server's totals must match QuoteCalculation run on the returned details; the
        // tax-inclusive line splits into 50 net and 7.50 tax.
        Assert.True(QuoteCalculation.TryCalculate(draft.Details, out var expected, out _));
        Assert.Equal((170m, 25.50m, 195.50m), (draft.Totals.Net, draft.Totals.Tax, draft.Total));
        Assert.Equal(expected.Total, draft.Totals.Total);
        Assert.Equal(InvoiceStatus.Draft, draft.Status);

        // Builds a change at the revision of the given snapshot, so each step uses the revision
        // returned by the previous one.
        ChangeInvoiceAction Change(InvoiceDto at, InvoiceAction action, decimal amount = 0) => new()
        {
            OrganizationId = org, InvoiceId = at.InvoiceId, OperationId = Guid.NewGuid(), ExpectedRevision = at.Revision,
            Action = action, Amount = amount, PaymentDate = Today
        };
        var issued = Ok(await owner.Send(Change(draft, InvoiceAction.Issue)));
        // Issuing moves the draft to Unpaid, due 14 days after today's UTC date.
        Assert.Equal((InvoiceStatus.Unpaid, Today.AddDays(14)), (issued.Status, issued.DueDate));
        var part = Ok(await owner.Send(Change(issued, InvoiceAction.RecordPayment, 95.50m)));
        // Paying 95.50 of 195.50 leaves 100 owing.
        Assert.Equal((InvoiceStatus.PartlyPaid, 95.50m, 100m), (part.Status, part.Paid, part.Balance));
        // One cent more than the balance is refused as Validation.
        Assert.Equal(ErrorType.Validation, (await owner.Send(Change(part, InvoiceAction.RecordPayment, 100.01m))).Error?.Type);
        // Paying exactly the balance settles it: Paid, nothing owing and two payments recorded.
        var paid = Ok(await owner.Send(Change(part, InvoiceAction.RecordPayment, 100m)));
        Assert.Equal((InvoiceStatus.Paid, 0m, 2), (paid.Status, paid.Balance, paid.Payments.Count));
    }

    [Fact]
    public async Task Revoking_another_device_closes_its_socket_with_the_Revoked_reason_and_ends_its_refresh_token()
    {
        await using var laptop = await server.SignUpAsync("Radia");
        // Signing in again with the same email gives the account a second device session.
        await using var phone = await server.SignInAsync(laptop.Email);
        var sessions = Ok(await laptop.Send(new GetMyDeviceSessionsRequest()));
        // From the laptop's view, the one session that is not current is the phone's, and it shows
        // as online while its socket is open.
        var other = Assert.Single(sessions, s => !s.IsCurrent);
        Assert.True(other.IsOnline);

        Assert.True((await laptop.Send(new RevokeMyDeviceSessionAction { DeviceSessionId = other.DeviceSessionId })).Success);
        ConnectionStateChanged change;
        // Reads the phone's state changes, waiting at most 15 seconds for each one, until one
        // reports Disconnected, and then checks that change's reason.
        do change = await phone.Changes.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(15));
        while (change.Current != ConnectionState.Disconnected);
        Assert.Equal(DeviceSessionCloseReasons.Revoked, change.Reason);
        // The phone's refresh token no longer works: the refresh endpoint answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.PostAsJsonAsync("auth/refresh", new { refreshToken = phone.RefreshToken, deviceId = phone.DeviceId })).StatusCode);
        // The revoking device stays connected and holds the only session left.
        Assert.True(laptop.Connection.IsConnected);
        Assert.Single(Ok(await laptop.Send(new GetMyDeviceSessionsRequest())));
    }

    /// <summary>
    /// A single line item with a fixed description and unit and a new line id on each call.
    /// </summary>
    private static QuoteLineDto Line(decimal quantity, decimal price) =>
        new() { LineId = Guid.NewGuid(), Description = "Work", Unit = "each", Quantity = quantity, UnitPrice = price };

    /// <summary>
    /// A new customer with fresh customer and operation ids and no ExpectedRevision set.
    /// </summary>
    private static SaveCustomerAction NewCustomer(Guid org, string name) =>
        new() { OrganizationId = org, CustomerId = Guid.NewGuid(), OperationId = Guid.NewGuid(), Details = new CustomerDetailsDto { Name = name } };

    /// <summary>
    /// Fails the test with the server's error message when the response is not a success, and
    /// otherwise returns its data, taken as non-null once Success holds.
    /// </summary>
    private static T Ok<T>(CommandResponse<T> response)
    {
        Assert.True(response.Success, response.ErrorMessage);
        return response.Data!;
    }

    /// <summary>One signed-in device: its tokens and the TELRATRONet.Base.Client ConnectionService it talks to /ws/ with.</summary>
    public sealed class Device(string email, string deviceId, JsonElement tokens) : IAccessTokenProvider, IAsyncDisposable
    {
        public string Email { get; } = email;
        public string DeviceId { get; } = deviceId;
        /// <summary>
        /// Both tokens are read from the JSON the auth endpoint returned. GetProperty throws while
        /// the Device is being built if either property is missing.
        /// </summary>
        public string RefreshToken { get; } = tokens.GetProperty("refresh_token").GetString()!;
        private readonly string _access = tokens.GetProperty("access_token").GetString()!;
        /// <summary>
        /// Set by ConnectAsync after connecting, from GetMyAccountDetailsRequest.
        /// </summary>
        public Guid AccountId { get; set; }
        /// <summary>
        /// Assigned by ConnectAsync and null until then.
        /// </summary>
        public ConnectionService Connection { get; set; } = null!;
        /// <summary>
        /// Unbounded, so the StateChanged handler's TryWrite never waits or drops a change, and
        /// tests read the changes in order.
        /// </summary>
        public Channel<ConnectionStateChanged> Changes { get; } = Channel.CreateUnbounded<ConnectionStateChanged>();

        /// <summary>
        /// Always hands back the token from sign-in, whatever forceRefresh asks for.
        /// </summary>
        public Task<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken = default) => Task.FromResult<string?>(_access);

        public Task<T> Send<T>(IRequestCommand<T> request) where T : CommandResponse => Connection.SendRequestAsync(request);

        /// <summary>
        /// Each call puts a new GUID in the organization name.
        /// </summary>
        public async Task<Guid> CreateOrganizationAsync() =>
            Ok(await Send(new CreateOrganizationAction { OrganizationName = $"Works {Guid.NewGuid():N}" })).OrganizationId;

        /// <summary>A standalone draft invoice at 15% tax.</summary>
        public async Task<InvoiceDto> CreateInvoiceAsync(Guid org, IReadOnlyList<QuoteLineDto> lines) => Ok(await Send(new SaveInvoiceAction
        {
            OrganizationId = org, InvoiceId = Guid.NewGuid(), OperationId = Guid.NewGuid(), SourceFingerprint = string.Empty,
            Details = new SalesDocumentDetailsDto { Title = "Repairs", CurrencyCode = "NZD", TaxRegistered = true, TaxRate = 15m, Recipient = new() { Name = "Lovelace" }, Lines = lines }
        }));

        public async ValueTask DisposeAsync() => await Connection.DisconnectAsync();
    }

    /// <summary>The server replacement started in this process on https://localhost with a free port and its outbox in a temp folder.</summary>
    public sealed class Server : IAsyncLifetime
    {
        /// <summary>
        /// Shared by every account the fixture signs up, so SignInAsync can log in with it.
        /// </summary>
        private const string Password = "Difference-Engine-1822";
        /// <summary>
        /// A new temp folder per fixture. The host is pointed at this log as its outbox, and
        /// SignUpAsync reads verification codes from it.
        /// </summary>
        private readonly string _outbox = Path.Combine(Directory.CreateTempSubdirectory("jobtracker-server-tests-").FullName, "outbox.log");
        private WebApplication _app = null!;
        private Uri _socket = null!;
        public HttpClient Http { get; private set; } = null!;

        public async Task InitializeAsync()
        {
            // Binding port 0 lets the OS choose a free loopback port; the listener is then stopped
            // so the host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Command-line style settings: the chosen HTTPS URL, testing mode and the outbox path.
            _app = ServerHost.Build([$"--Urls=https://localhost:{port}/", "--Testing:Enabled=true", $"--Outbox:Path={_outbox}"]);
            await _app.StartAsync();
            Http = new HttpClient { BaseAddress = new Uri($"https://localhost:{port}/") };
            // The WebSocket endpoint on the same port, which every Device connects to.
            _socket = new Uri($"wss://localhost:{port}/ws/");
        }

        public async Task DisposeAsync()
        {
            Http.Dispose();
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        private async Task<JsonElement> PostAsync(string path, object body)
        {
            // The body is read before the status check, so a failure message carries the server's
            // JSON reply.
            var reply = await Http.PostAsJsonAsync(path, body);
            var json = await reply.Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(reply.IsSuccessStatusCode, json.ToString());
            return json;
        }

        /// <summary>POST /auth/register, then /auth/verify-email with the code the outbox holds.</summary>
        public async Task<Device> SignUpAsync(string name)
        {
            // A unique address for each sign-up, so its message can be picked out of the shared
            // outbox.
            var email = $"{name.ToLowerInvariant()}.{Guid.NewGuid():N}@example.com";
            var deviceId = Guid.NewGuid().ToString();
            // Registering returns a continuation ticket, which verify-email needs together with
            // the code.
            var ticket = (await PostAsync("auth/register", new { email, displayName = name, password = Password, deviceId }))
                .GetProperty("continuation").GetProperty("ticket").GetString();
            // Finds the message to this address in the outbox and captures the digits after "code
            // is". The lazy gap before them cannot cross a hyphen.
            var code = Regex.Match(await File.ReadAllTextAsync(_outbox), $@"To: {Regex.Escape(email)}\n[^-]*?code is (\d+)\.").Groups[1].Value;
            // Verifying returns the token JSON handed to ConnectAsync; this device is named Laptop
            // and SignInAsync's is named Phone.
            return await ConnectAsync(email, deviceId, await PostAsync("auth/verify-email", new { ticket, code, deviceId, deviceName = "Laptop" }));
        }

        public async Task<Device> SignInAsync(string email)
        {
            var deviceId = Guid.NewGuid().ToString();
            // Logs in with the shared password under a new device id, which gives a separate
            // device session.
            return await ConnectAsync(email, deviceId, await PostAsync("auth/login", new { subject = email, password = Password, deviceId, deviceName = "Phone" }));
        }

        private async Task<Device> ConnectAsync(string email, string deviceId, JsonElement tokens)
        {
            var device = new Device(email, deviceId, tokens);
            // A new service collection per device, so each device gets its own ConnectionService
            // tied to its own token provider.
            var services = new ServiceCollection();
            services.AddSingleton<IAccessTokenProvider>(device);
            services.AddCommandFlow(options => options.UseD4RKNetClient());
            services.AddD4RKNetBaseClient();
            // The cast throws if the registered IConnectionService is not a ConnectionService.
            device.Connection = (ConnectionService)services.BuildServiceProvider().GetRequiredService<IConnectionService>();
            // The handler is attached before connecting, so changes raised by the connect itself
            // are queued as well.
            device.Connection.StateChanged += (change, _) => { device.Changes.Writer.TryWrite(change); return Task.CompletedTask; };
            await device.Connection.ConnectAsync(_socket);
            // Returning from ConnectAsync is not taken as success on its own; IsConnected is
            // checked.
            Assert.True(device.Connection.IsConnected, "The /ws/ upgrade failed.");
            // Fills AccountId, which tests use to build account topics.
            device.AccountId = Ok(await device.Send(new GetMyAccountDetailsRequest())).AccountId;
            return device;
        }
    }
}

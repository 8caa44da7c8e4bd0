/*
 * Builds the client's dependency injection graph in one call. AddClientCore adds logging and the
 * support log, then runs its helpers for state stores, command messaging, networking, domain
 * services and view models, and returns the same collection so calls can chain. Nearly everything
 * is a singleton, so every consumer shares one session store, one REST client and one connection.
 * Concrete types are registered once, and their interfaces are forwarded through factories that
 * resolve the concrete singleton, so both keys give the same instance. View models are transient
 * apart from the auth gate and the grid settings scope.
 */
using CyvaTia.Commands.CommandFlow;
using CyvaTia.Commands.CommandFlow.DependencyInjection;
using CyvaTia.Commands.CommandMessages.Encoders;
using CyvaTia.Commands.CommandMessages.Interfaces;
using CyvaTia.Commands.CommandMessages.Parsers;
using CyvaTia.Networking.JwtRestClient;
using CyvaTia.Networking.JwtRestClient.Interfaces;
using CyvaTia.Networking.JwtRestClient.Models;
using CyvaTia.Networking.RestClient;
using CyvaTia.Networking.RestClient.Interfaces;
using CyvaTia.Networking.WebSocketClient;
using CyvaTia.Networking.WebSocketClient.Interfaces;
using TELRATRONet.Base.Client.Extensions;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Client.Services;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Accounts;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Client.Core.Services.Auth;
using JobTracker.Client.Core.Services.Auth.Interfaces;
using JobTracker.Client.Core.Services.Customers;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Images;
using JobTracker.Client.Core.Services.Invoices;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Quotes;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.Services.Diagnostics;
using JobTracker.Client.Core.Services.Inventory;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.Services.Subscriptions;
using JobTracker.Client.Core.Services.Subscriptions.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Accounts;
using JobTracker.Client.Core.ViewModels.Auth;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Client.Core.ViewModels.Workspace;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace JobTracker.Client.Core.Extensions;

public static class ClientCoreExtensions
{
    /// <summary>
    /// Resolution is lazy, so the helper order matters only where a helper removes an earlier
    /// registration, as the networking helper does for IConnectionService.
    /// </summary>
    public static IServiceCollection AddClientCore(this IServiceCollection services)
    {
        services.AddLogging();
        services.AddSingleton<SupportLog>();
        RegisterState(services);
        RegisterMessaging(services);
        RegisterNetworking(services);
        RegisterDomainServices(services);
        RegisterViewModels(services);

        return services;
    }

    /// <summary>
    /// Singletons, so the user, organization, invite and access state are one shared copy for every
    /// service and view model.
    /// </summary>
    private static void RegisterState(IServiceCollection services)
    {
        services.AddSingleton<UserSessionStore>();
        services.AddSingleton<OrganizationSessionStore>();
        services.AddSingleton<PendingInviteState>();
        services.AddSingleton<ConnectionAccessState>();
    }

    private static void RegisterMessaging(IServiceCollection services)
    {
        services.AddCommandFlow(options =>
        {
            options.UseD4RKNetClient();
            // Points the command flow scan at the assembly that holds AuthSessionService, which is
            // this client core assembly.
            options.ScanAssemblyContaining<AuthSessionService>();
        });

        services.AddSingleton<ICommandMessageParser, JsonCommandMessageParser>();
        services.AddSingleton<ICommandMessageEncoder, JsonCommandMessageEncoder>();
    }

    private static void RegisterNetworking(IServiceCollection services)
    {
        // Builds the client from the current BaseUrl and re-points it whenever the endpoint
        // service raises BaseUrlChanged. The value must be an absolute URL, because new Uri throws
        // UriFormatException on a relative or malformed string.
        services.AddSingleton<RestClient>(sp =>
        {
            var endpoints = sp.GetRequiredService<IServerEndpointService>();
            var client = new RestClient(endpoints.BaseUrl);

            endpoints.BaseUrlChanged += baseUrl =>
                client.SetBaseAddress(new Uri(baseUrl));

            return client;
        });
        // Forwards to the concrete singleton, so IRestClient and RestClient share one instance; a
        // plain AddSingleton<IRestClient, RestClient> would build a second client that ignores
        // base URL changes.
        services.AddSingleton<IRestClient>(sp => sp.GetRequiredService<RestClient>());

        services.AddSingleton<IDeviceIdentityProvider, PreferencesDeviceIdentityProvider>();
        // Registers the ready-made default config as the instance to inject.
        services.AddSingleton(JwtRestConfig.Default);
        services.AddSingleton<JwtRestClient>();
        services.AddSingleton<IJwtRestClient>(sp => sp.GetRequiredService<JwtRestClient>());

        services.AddSingleton<WebSocketClient>();
        services.AddSingleton<IWebSocketClient>(sp => sp.GetRequiredService<WebSocketClient>());

        services.AddSingleton<ServerEventsService>();

        services.AddD4RKNetBaseClient();
        // Drops any IConnectionService the base-client call added, so the guarded registration
        // below is the only one; this line must stay after AddD4RKNetBaseClient.
        services.RemoveAll<IConnectionService>();
        services.AddSingleton<ConnectionService>(serviceProvider =>
        {
            // Forces the ServerEventsService singleton to exist before the connection service is
            // created; the result is discarded on purpose.
            _ = serviceProvider.GetRequiredService<ServerEventsService>();
            // ActivatorUtilities fills the constructor from the container, so new dependencies
            // need no change here.
            return ActivatorUtilities.CreateInstance<ConnectionService>(serviceProvider);
        });
        // Consumers asking for IConnectionService get the GuardedConnectionService wrapper around
        // the singleton ConnectionService, with the shared access state and support log. Resolving
        // ConnectionService directly bypasses the wrapper.
        services.AddSingleton<IConnectionService>(serviceProvider => new GuardedConnectionService(
            serviceProvider.GetRequiredService<ConnectionService>(),
            serviceProvider.GetRequiredService<ConnectionAccessState>(),
            serviceProvider.GetRequiredService<SupportLog>()));
        services.AddSingleton<SessionRecoveryService>();
        services.AddSingleton<ConnectionMonitor>();
    }

    private static void RegisterDomainServices(IServiceCollection services)
    {
        // One image client instance feeds both the account and organization image services, which
        // are built by hand below.
        services.AddSingleton<AuthenticatedImageClient>();
        services.AddSingleton<AuthenticatedBinaryClient>();
        services.AddSingleton<IJobCardTemplateClient, JobCardTemplateClient>();
        services.AddSingleton<AccountsClientService>();
        services.AddSingleton<IAccountsClientService>(sp => sp.GetRequiredService<AccountsClientService>());
        services.AddSingleton<IAccountImageClientService>(sp => new AccountImageClientService(
            sp.GetRequiredService<AuthenticatedImageClient>()));
        services.AddSingleton<OrganizationsClientService>();
        services.AddSingleton<IJobsClientService, JobsClientService>();
        services.AddSingleton<IPersonalPreferencesClientService, PersonalPreferencesClientService>();
        services.AddSingleton<ICustomersClientService, CustomersClientService>();
        services.AddSingleton<IInventoryClientService, InventoryClientService>();
        services.AddSingleton<IInvoicesClientService, InvoicesClientService>();
        services.AddSingleton<IQuotesClientService, QuotesClientService>();
        services.AddSingleton<IQuoteTemplateClient, QuoteTemplateClient>();
        services.AddSingleton<IInvoiceTemplateClient, InvoiceTemplateClient>();
        services.AddSingleton<IReceiptTemplateClient, ReceiptTemplateClient>();
        services.AddSingleton<IOrganizationsClientService>(sp => sp.GetRequiredService<OrganizationsClientService>());
        services.AddSingleton<IOrganizationMemberImageClientService, OrganizationMemberImageClientService>();
        services.AddSingleton<OrganizationAddressClientService>();
        services.AddSingleton<IOrganizationAddressClientService>(sp => sp.GetRequiredService<OrganizationAddressClientService>());
        services.AddSingleton<IOrganizationImageClientService>(sp => new OrganizationImageClientService(
            sp.GetRequiredService<AuthenticatedImageClient>()));
        services.AddSingleton<IOrganizationInvitePreviewService, OrganizationInvitePreviewService>();
        // Built by hand to hook TopicsRestored to session recovery. The SessionRecoveryService is
        // resolved inside the handler, only when the event is raised, so building this service
        // does not build the recovery service.
        services.AddSingleton<ISubscriptionClientService>(sp =>
        {
            var service = new SubscriptionClientService(
                sp.GetRequiredService<IConnectionService>(),
                sp.GetRequiredService<ILogger<SubscriptionClientService>>());
            service.TopicsRestored += () => sp.GetRequiredService<SessionRecoveryService>().RecoverAsync();
            return service;
        });
        services.AddSingleton<OrganizationContextSubscriptionService>();
        // One AuthSessionService instance serves both IAuthSessionService and
        // IAccessTokenProvider, so token requests and session actions see the same state.
        services.AddSingleton<AuthSessionService>();
        services.AddSingleton<IAuthSessionService>(sp => sp.GetRequiredService<AuthSessionService>());
        services.AddSingleton<IAccessTokenProvider>(sp => sp.GetRequiredService<AuthSessionService>());
    }

    private static void RegisterViewModels(IServiceCollection services)
    {
        // The auth gate is one shared instance; the transient view models below are new on each
        // resolve.
        services.AddSingleton<AuthGateViewModel>();
        services.AddTransient<EmailVerificationViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<RegisterViewModel>();
        services.AddTransient<PasswordRecoveryViewModel>();
        services.AddTransient<RedeemInviteViewModel>();
        services.AddTransient<CreateOrganizationViewModel>();
        services.AddTransient<JoinOrganizationPreviewViewModel>();
        services.AddTransient<OrganizationPickerViewModel>();
        services.AddTransient<OrganizationAccessViewModel>();
        services.AddTransient<OrganizationMembersViewModel>();
        services.AddSingleton<DirectoryGridSettingsScope>();
        // Registers whatever type Current() returns as transient, produced by calling Current() on
        // the shared scope at each resolve.
        services.AddTransient(provider => provider.GetRequiredService<DirectoryGridSettingsScope>().Current());
        services.AddTransient<OrganizationActivityViewModel>();
        // Built by hand because the third argument is an enum value the container cannot supply;
        // this pairs the view model with the job card template client and the JobCard kind.
        services.AddTransient(provider => new DocumentTemplateSettingsViewModel(
            provider.GetRequiredService<IJobCardTemplateClient>(),
            provider.GetRequiredService<OrganizationSessionStore>(),
            JobTracker.Shared.Printing.DocumentTemplateKind.JobCard));
        services.AddTransient<JobsViewModel>();
        services.AddTransient<JobDashboardViewModel>();
        services.AddTransient<DirectoryDashboardViewModel>();
        services.AddTransient<CustomersViewModel>();
        services.AddTransient<InventoryViewModel>();
        services.AddTransient<QuoteListViewModel>();
        services.AddTransient<InvoiceListViewModel>();
        services.AddTransient<InventoryDashboardViewModel>();
        services.AddTransient<InventorySettingsViewModel>();
        services.AddTransient<OrganizationSettingsViewModel>();
        services.AddTransient<OrganizationBillingViewModel>();
        services.AddTransient<WorkspaceViewModel>();
        services.AddTransient<AccountSettingsViewModel>();
        services.AddTransient<PersonalPreferencesViewModel>();
    }
}

/*
 * Opens job and quote detail windows for a given organization and record id, and runs a
 * customer-creation dialog for a sales document editor. Each open method fetches the record
 * through its client service and shows it only when the response succeeds, belongs to the
 * requested organization, that organization is the selected session, and the session's permission
 * snapshot grants the view permission. It then focuses an existing window through
 * RecordWindows.Activate, or builds an editor view model and window and shows them through
 * RecordWindows.ShowAsync. Job windows also subscribe to server events for live refresh and
 * unsubscribe when closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows.Customers;
using JobTracker.Client.Avalonia.Windows.Jobs;
using JobTracker.Client.Avalonia.Windows.Quotes;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.Commands.Requests.Quotes;
using Microsoft.Extensions.DependencyInjection;
using JobTracker.Client.Avalonia.Services;

namespace JobTracker.Client.Avalonia.Windows;

/// <summary>
/// Opens one job or quote relationship in its dedicated detail window.
/// A repeated open focuses the existing window.
/// </summary>
internal static class LinkedDocumentWindows
{
 /// <summary>
 /// Resolves one job detail from its destination organization. Returns an error
 /// message, or null once the window is shown or an existing one is focused.
 /// </summary>
 public static async Task<string?> OpenJobAsync(
 Window owner,
 Guid org,
 Guid id)
 {
 IServiceProvider services = AppBootstrapper.Services;
 var jobs = services.GetRequiredService<IJobsClientService>();
 var session = services.GetRequiredService<OrganizationSessionStore>();
 var response = await jobs.GetAsync(new GetJobRequest
 {
 OrganizationId = org,
 JobId = id
 }).ConfigureAwait(true);

 // Every check must pass. For example, a successful response for another organization, or a
 // selected organization lacking "jobs.view", returns the response's ErrorMessage, or the fallback
 // text when that is null.
 if (response is null ||
 !response.Success ||
 response.Data?.OrganizationId != org ||
 session.Selected?.OrganizationId != org ||
 session.Selected.PermissionSnapshot?.Can("jobs.view") != true)
 {
 return response?.ErrorMessage ?? "The job is unavailable.";
 }
 // The checks run before activation, so an open window is focused only while the caller may still
 // view the job. Organization, permission name and id form the lookup key.
 if (RecordWindows.Activate(org, "jobs.view", id, out _)) return null;

 var editor = new JobEditorViewModel(
 jobs,
 session,
 () => Task.CompletedTask,
 response.Data,
 customers: services.GetRequiredService<ICustomersClientService>());
 var window = new JobEditorWindow(
 editor,
 services.GetRequiredService<IOrganizationAddressClientService>());
 var events = services.GetRequiredService<ServerEventsService>();
 // Refreshes the editor only while the window is visible and the change targets this organization,
 // so changes to other organizations are ignored.
 Task OnWorkspaceChangedAsync(
 WorkspaceChangedEvent change,
 CancellationToken ct)
 {
 if (!window.IsVisible ||
 change.OrganizationId != org ||
 ct.IsCancellationRequested)
 {
 return Task.CompletedTask;
 }
 return editor.RefreshLiveAsync();
 }
 // Unlike the workspace handler, this one has no organization filter, so every restored connection
 // refreshes a visible window.
 Task OnConnectionRestoredAsync(
 bool _,
 CancellationToken ct)
 {
 if (!window.IsVisible || ct.IsCancellationRequested)
 {
 return Task.CompletedTask;
 }
 return editor.RefreshLiveAsync();
 }
 events.WorkspaceChanged += OnWorkspaceChangedAsync;
 events.ConnectionRestored += OnConnectionRestoredAsync;
 // Both handlers capture the window and editor. Removing them on Closed keeps the events service
 // from holding references to a closed window.
 window.Closed += (_, _) =>
 {
 events.WorkspaceChanged -= OnWorkspaceChangedAsync;
 events.ConnectionRestored -= OnConnectionRestoredAsync;
 };
 // Registers the window under the same organization, permission and id key that Activate looks up.
 await RecordWindows.ShowAsync(
 owner,
 org,
 "jobs.view",
 id,
 window).ConfigureAwait(true);
 return null;
 }

 /// <summary>
 /// Resolves one quote detail from its destination organization. Returns an error
 /// message, or null once the window is shown or an existing one is focused.
 /// </summary>
 public static async Task<string?> OpenQuoteAsync(
 Window owner,
 Guid org,
 Guid id)
 {
 IServiceProvider services = AppBootstrapper.Services;
 var quotes = services.GetRequiredService<IQuotesClientService>();
 var session = services.GetRequiredService<OrganizationSessionStore>();
 var response = await quotes.GetAsync(new GetQuoteRequest
 {
 OrganizationId = org,
 QuoteId = id
 }).ConfigureAwait(true);

 if (response is null ||
 !response.Success ||
 response.Data?.OrganizationId != org ||
 session.Selected?.OrganizationId != org ||
 session.Selected.PermissionSnapshot?.Can("quotes.view") != true)
 {
 return response?.ErrorMessage ?? "The quote is unavailable.";
 }
 // Same ordering as the job path, but quote windows get no server-event subscription here.
 if (RecordWindows.Activate(org, "quotes.view", id, out _)) return null;

 var editor = new QuoteEditorViewModel(
 quotes,
 services.GetRequiredService<IInventoryClientService>(),
 services.GetRequiredService<ICustomersClientService>(),
 session,
 () => Task.CompletedTask,
 response.Data,
 connection: services.GetRequiredService<ConnectionAccessState>());
 await RecordWindows.ShowAsync(
 owner,
 org,
 "quotes.view",
 id,
 new QuoteEditorWindow(editor)).ConfigureAwait(true);
 return null;
 }

 /// <summary>
 /// Starts customer creation as a record window, then returns focus to the document editor.
 /// </summary>
 public static async Task CreateCustomerAsync(
 Window owner,
 SalesDocumentEditorViewModel editor)
 {
 IServiceProvider services = AppBootstrapper.Services;
 var draft = new CustomerEditorViewModel(
 services.GetRequiredService<ICustomersClientService>(),
 services.GetRequiredService<IJobsClientService>(),
 services.GetRequiredService<OrganizationSessionStore>(),
 () => Task.CompletedTask,
 initialDetails: editor.BuildCustomerDetails());
 // The editor stays busy for the whole dialog. The finally block always hands back
 // draft.SavedCustomer, whatever it holds, even when the window fails to open.
 editor.IsBusy = true;
 try
 {
 // Awaiting the dialog delays the finally step until the dialog task completes.
 await new CustomerEditorWindow(
 draft,
 services.GetRequiredService<IOrganizationAddressClientService>(),
 true,
 services.GetRequiredService<ServerEventsService>()).ShowRememberedDialogAsync(owner);
 }
 catch
 {
 // The exception is swallowed and only reported through the editor, so the completion step in
 // finally still runs.
 editor.ErrorMessage = "The customer window could not be opened.";
 }
 finally
 {
 await editor.CompleteCustomerCreationAsync(draft.SavedCustomer);
 }
 }
}

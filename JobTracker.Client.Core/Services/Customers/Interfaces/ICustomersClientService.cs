/*
 * Declares the client gateway for customer operations. It covers Xero contact import and export,
 * merge preview and merge, per-list display preferences, and paging, fetching, saving, previewing
 * and archiving customers. It also covers setting a customer's contact, reading activity history,
 * and setting a job's customer. Every method takes one typed request or action plus an optional
 * cancellation token and returns a CommandResponse wrapping a DTO.
 */
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Core.Services.Customers.Interfaces;

/// <summary>
/// Client gateway to Customers protocol operations.
/// </summary>
public interface ICustomersClientService
{
    // ---- Xero integration ----------------------------------------------------

    Task<CommandResponse<XeroContactImportResultDto>> ImportXeroAsync(ImportXeroContactsAction request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Export takes a Request type and import takes an Action type. In this interface, names ending
    /// in Request are used for reads and previews, and names ending in Action for import, merge,
    /// save, archive and set operations.
    /// </summary>
    Task<CommandResponse<XeroContactExportDto>> ExportXeroAsync(ExportXeroContactsRequest request, CancellationToken cancellationToken = default);

    // ---- Merge & preferences -------------------------------------------------

    Task<CommandResponse<CustomerMergePreviewDto>> PreviewMergeAsync(PreviewCustomerMergeRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Merge answers with a single CustomerDto, whereas the preview returns its own
    /// CustomerMergePreviewDto.
    /// </summary>
    Task<CommandResponse<CustomerDto>> MergeAsync(MergeCustomersAction request, CancellationToken cancellationToken = default);
    /// <summary>
    /// List preferences are read and written as the same CustomerListPreferencesDto type.
    /// </summary>
    Task<CommandResponse<CustomerListPreferencesDto>> GetListPreferencesAsync(GetCustomerListPreferencesRequest request, CancellationToken cancellationToken = default);
    Task<CommandResponse<CustomerListPreferencesDto>> SaveListPreferencesAsync(SaveCustomerListPreferencesAction request, CancellationToken cancellationToken = default);

    // ---- Core CRUD & directory ------------------------------------------------

    Task<CommandResponse<CustomerPageDto>> GetPageAsync(GetCustomersRequest request, CancellationToken cancellationToken = default);
    Task<CommandResponse<CustomerDto>> GetAsync(GetCustomerRequest request, CancellationToken cancellationToken = default);
    Task<CommandResponse<CustomerDto>> SaveAsync(SaveCustomerAction request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sits alongside SaveAsync but returns a CustomerUpdatePreviewDto rather than a CustomerDto.
    /// </summary>
    Task<CommandResponse<CustomerUpdatePreviewDto>> PreviewUpdateAsync(PreviewCustomerUpdateRequest request, CancellationToken cancellationToken = default);
    Task<CommandResponse<CustomerDto>> SetArchivedAsync(SetCustomerArchivedAction request, CancellationToken cancellationToken = default);
    Task<CommandResponse<CustomerDto>> SetContactAsync(SetCustomerContactAction request, CancellationToken cancellationToken = default);

    // ---- Activity & job association ------------------------------------------

    Task<CommandResponse<CustomerActivityPageDto>> GetActivityAsync(GetCustomerActivityRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a JobDto rather than a customer type, which is why this file imports the Jobs DTO
    /// namespace.
    /// </summary>
    Task<CommandResponse<JobDto>> SetJobCustomerAsync(SetJobCustomerAction request, CancellationToken cancellationToken = default);
}

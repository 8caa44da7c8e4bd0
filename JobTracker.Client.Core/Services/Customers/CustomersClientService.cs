using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.DTOs.Customers;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Client.Core.Services.Customers;

/// <summary>Invokes server customer commands using the shared authenticated connection service.</summary>
public sealed class CustomersClientService(IConnectionService connection) : ICustomersClientService
{
    /// <inheritdoc />
    public Task<CommandResponse<XeroContactImportResultDto>> ImportXeroAsync(ImportXeroContactsAction request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, TimeSpan.FromMinutes(3), cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<XeroContactExportDto>> ExportXeroAsync(ExportXeroContactsRequest request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, TimeSpan.FromMinutes(3), cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerMergePreviewDto>> PreviewMergeAsync(PreviewCustomerMergeRequest request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerDto>> MergeAsync(MergeCustomersAction request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerListPreferencesDto>> GetListPreferencesAsync(GetCustomerListPreferencesRequest request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerListPreferencesDto>> SaveListPreferencesAsync(SaveCustomerListPreferencesAction request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerPageDto>> GetPageAsync(GetCustomersRequest request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerDto>> GetAsync(GetCustomerRequest request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerDto>> SaveAsync(SaveCustomerAction request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerUpdatePreviewDto>> PreviewUpdateAsync(PreviewCustomerUpdateRequest request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerDto>> SetArchivedAsync(SetCustomerArchivedAction request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerDto>> SetContactAsync(SetCustomerContactAction request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<CustomerActivityPageDto>> GetActivityAsync(GetCustomerActivityRequest request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public Task<CommandResponse<JobTracker.Shared.DTOs.Jobs.JobDto>> SetJobCustomerAsync(SetJobCustomerAction request, CancellationToken cancellationToken = default)
        => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
}

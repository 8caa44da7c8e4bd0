using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Printing;
using JobTracker.Shared.Printing;

namespace JobTracker.Client.Core.Services.Jobs;

/// <summary>
/// Binds the shared template client to the job-card routes and validator; the first route is
/// organization-scoped, the second sits under jobs.
/// </summary>
internal sealed class JobCardTemplateClient(AuthenticatedBinaryClient files)
    : DocumentTemplateClient(
        files,
        "api/organizations/job-card-template",
        "api/jobs/template",
        JobCardTemplateFormat.Validate), IJobCardTemplateClient;

/*
 * Parameterless request whose response wraps the release catalogue as ReleaseCatalogueDto.
 */
using JobTracker.Shared.DTOs.Releases;

namespace JobTracker.Shared.Commands.Administration.Releases;

public sealed class GetAppReleasesRequest : IRequestCommand<CommandResponse<ReleaseCatalogueDto>>
{
}

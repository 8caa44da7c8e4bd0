/*
 * Request that saves an app release bundle with its title, notes and publish flag, answered with
 * an AppReleaseDto.
 */
using JobTracker.Shared.DTOs.Releases;

namespace JobTracker.Shared.Commands.Administration.Releases;

public sealed class SaveAppReleaseAction : IRequestCommand<CommandResponse<AppReleaseDto>>
{
    /// <summary>
    /// Revision the caller last read, sent with the change.
    /// </summary>
    public long ExpectedRevision { get; init; }
    public ReleaseBundleDto Bundle { get; init; } = new();
    public string Title { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public bool IsPublished { get; init; }
}

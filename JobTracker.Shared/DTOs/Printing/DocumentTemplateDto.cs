/*
 * Names a printing template by its version and file name.
 */
namespace JobTracker.Shared.DTOs.Printing;

public sealed record DocumentTemplateDto
{
    public string Version { get; init; }
    public string FileName { get; init; }
}

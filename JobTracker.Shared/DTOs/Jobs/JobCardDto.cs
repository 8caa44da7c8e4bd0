/*
 * Bundles a job with the company and customer details printed on a job card, along with logo and
 * template version strings.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobCardDto
{
    /// <summary>
    /// Starts as a new JobDto rather than null when not set.
    /// </summary>
    public JobDto Job { get; init; } = new();
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyAddress { get; init; }
    public string? CompanyPhone { get; init; }
    public string? CompanyMobile { get; init; }
    public string? CompanyEmail { get; init; }
    public string? CompanyWebsite { get; init; }
    public string? DocumentLogoVersion { get; init; }
    public string? CustomerName { get; init; }
    public string? TemplateVersion { get; init; }
}

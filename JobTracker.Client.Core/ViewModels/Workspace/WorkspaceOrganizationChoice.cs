/*
 * Turns the session's organisations into picker entries carrying initials, an optional logo
 * version, an ownership label and an accessible name. The current organisation is listed first.
 */
using JobTracker.Client.Core.State;

namespace JobTracker.Client.Core.ViewModels.Workspace;

public sealed record WorkspaceOrganizationChoice(
    Guid OrganizationId,
    string Name,
    string Initials,
    string? LogoImageVersion,
    bool IsOwner,
    bool IsCurrent)
{
    public string Membership => IsOwner ? "Owner" : "Member";
    public string AccessibleName => IsCurrent ? $"{Name}, current organisation" : $"Switch to {Name}";

    /// <summary>
    /// The logo version is kept only when the organisation's permissions allow viewing its details.
    /// Sorting on IsCurrent descending puts the selected one first and leaves the rest in session
    /// order.
    /// </summary>
    public static WorkspaceOrganizationChoice[] From(OrganizationSessionStore session) =>
        [.. session.Organizations
            .Select(organization => new WorkspaceOrganizationChoice(
                organization.OrganizationId,
                organization.Name,
                InitialsFor(organization.Name),
                organization.PermissionSnapshot?.Can("organisation.details.view") == true
                    ? organization.LogoImageVersion
                    : null,
                organization.IsOwner,
                organization.OrganizationId == session.Selected?.OrganizationId))
            .OrderByDescending(choice => choice.IsCurrent)];

    /// <summary>
    /// Splits on spaces only. For example, "Acme Building Supplies" gives "AS", "Acme" gives "AC",
    /// and an empty or all-space name gives "JT".
    /// </summary>
    internal static string InitialsFor(string value)
    {
        var words = value.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return "JT";
        return (words.Length == 1
            ? words[0][..Math.Min(2, words[0].Length)]
            : words[0][0] + words[^1][0].ToString())
            .ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    }
}

/*
 * Wraps one organization member record for list display, pairing it with the organization's id and
 * turning nullable or raw fields into ready-to-show text. Every property reads the wrapped record
 * again on each access, so nothing is cached.
 */
using System.Globalization;
using JobTracker.Shared.DTOs.Organizations;
namespace JobTracker.Client.Core.ViewModels.Organizations;
public sealed class OrganizationMemberListItemViewModel
{
    private readonly Guid organizationId;
    private readonly OrganizationMemberDto member;
    public OrganizationMemberListItemViewModel(Guid organizationId, OrganizationMemberDto member)
    {
        this.organizationId = organizationId;
        this.member = member;
    }
    public Guid OrganizationId => organizationId;
    public Guid AccountId => member.AccountId;
    public string DisplayName => member.DisplayName;
    public string Email => member.Email;
    public string ProfileImageVersion => member.ProfileImageVersion;
    public string PositionTitle => member.PositionTitle ?? string.Empty;
    public string WorkPhone => member.WorkPhone ?? string.Empty;
    public bool IsOwner => member.IsOwner;
    public DateTime JoinedUtc => member.JoinedUtc;
    public IReadOnlyList<OrganizationPermissionGroupSummaryDto> PermissionGroups => member.PermissionGroups;
    public string Initials => GetInitials(DisplayName);
    /// <summary>
    /// Owners always show "Owner". Other members show their position title, or "Member" when it is
    /// blank.
    /// </summary>
    public string RoleDisplay => IsOwner ? "Owner" : string.IsNullOrWhiteSpace(PositionTitle) ? "Member" : PositionTitle;
    /// <summary>
    /// Owner text wins even when groups exist; otherwise the group names are joined with ", ".
    /// </summary>
    public string PermissionGroupsDisplay => IsOwner ? "Owner has full access" : PermissionGroups.Count == 0 ? "No permission groups" : string.Join(", ", PermissionGroups.Select(group => group.Name));
    public string PositionTitleDisplay => string.IsNullOrWhiteSpace(PositionTitle) ? "Not provided" : PositionTitle;
    public string WorkPhoneDisplay => string.IsNullOrWhiteSpace(WorkPhone) ? "Not provided" : WorkPhone;
    /// <summary>
    /// Stored UTC is shifted to local time, then shown as day without a leading zero, abbreviated
    /// month name in the current culture, and four-digit year.
    /// </summary>
    public string JoinedDisplay => JoinedUtc.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture);
    public string JoinedLabel => $"Joined {JoinedDisplay}";
    private static string GetInitials(string value)
    {
        // Splits on spaces only, dropping empty entries, so "  Ana   Lopez " gives two parts.
        string[] parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            // An empty or whitespace-only name gets a fixed fallback.
            return "JT";
        }
        // One word gives its first two characters, or one if that is all it has: "ana" becomes
        // "AN". Several words use the first letters of the first and last words: "Mary Jane Doe"
        // becomes "MD".
        string initials = parts.Length == 1 ? parts[0][..Math.Min(2, parts[0].Length)] : $"{parts[0][0]}{parts[^1][0]}";
        return initials.ToUpper(CultureInfo.CurrentCulture);
    }
}

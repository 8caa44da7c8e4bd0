/*
 * Read-only presentation wrappers around organization permission DTOs for access-management lists.
 * The group wrapper passes through the group's fields and adds a caller-supplied member count and
 * a rule summary. The member wrapper passes through the account's fields, adds group names
 * prepared once at construction and adds initials taken from the display name.
 */
using System.Linq;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

public sealed class OrganizationAccessGroupViewModel
{
    private readonly OrganizationPermissionGroupDto _group;
    private readonly int _memberCount;

    public OrganizationAccessGroupViewModel(OrganizationPermissionGroupDto group, int memberCount)
    {
        _group = group;
        _memberCount = memberCount;
    }

    public int MemberCount => _memberCount;
    public Guid PermissionGroupId => _group.PermissionGroupId;
    public string Name => _group.Name;
    public string Description => _group.Description;
    public IReadOnlyList<OrganizationPermissionRuleDto> Rules => _group.Rules;
    /// <summary>
    /// Singular only for exactly one rule: 1 gives "1 stored rule", while 0 gives "0 stored rules".
    /// </summary>
    public string PermissionSummary => _group.Rules.Count == 1
        ? "1 stored rule"
        : $"{_group.Rules.Count} stored rules";
}

public sealed class OrganizationAccessMemberViewModel
{
    private readonly OrganizationAccessMemberDto _member;

    public OrganizationAccessMemberViewModel(
        OrganizationAccessMemberDto member,
        IEnumerable<string> groupNames)
    {
        _member = member;
        // Owners show "Owner" whatever groupNames holds. Otherwise the names are sorted
        // case-insensitively under the current culture and joined with commas.
        GroupsDisplay = _member.IsOwner
            ? "Owner"
            : string.Join(", ", groupNames.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
    }

    public Guid AccountId => _member.AccountId;
    public string DisplayName => _member.DisplayName;
    public string Email => _member.Email;
    public bool IsOwner => _member.IsOwner;
    public string GroupsDisplay { get; }
    public string Initials => GetInitials(_member.DisplayName);
    public IReadOnlyList<Guid> PermissionGroupIds => _member.PermissionGroupIds;
    public IReadOnlyList<OrganizationPermissionRuleDto> DirectRules => _member.DirectRules;

    private static string GetInitials(string displayName)
    {
        // Runs of spaces and padding produce no empty parts, so every part has at least one
        // character.
        var parts = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty or whitespace-only name gives "?".
        if (parts.Length == 0)
            return "?";

        // One word takes up to its first two characters, so "ab" gives "AB". Several words take
        // the first letters of the first and last words, so "alpha beta gamma" gives "AG".
        return parts.Length == 1
            ? parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant()
            : $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
    }
}

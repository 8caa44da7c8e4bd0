/*
 * Dotted lowercase string constants that identify organization activity events, grouped by prefix
 * into billing subscription, job item suggestions, organization lifecycle, invites, members,
 * ownership and access rules. Because they are const, each value is copied into compiled callers,
 * so changing one needs those callers rebuilt.
 */
namespace JobTracker.Shared;

/// <summary>Stable keys for owner/admin operational diagnostics. Keys must never contain arbitrary personal data.</summary>
public static class OrganizationActivityKeys
{
    /// <summary>
    /// Billing keys share the prefix billing.subscription. followed by a hyphenated state or event
    /// name.
    /// </summary>
    public const string SubscriptionReadOnly = "billing.subscription.read-only";
    public const string SubscriptionEditingEnabled = "billing.subscription.editing-enabled";
    public const string SubscriptionGrace = "billing.subscription.grace";
    public const string SubscriptionCancellation = "billing.subscription.cancellation";
    public const string SubscriptionFeaturesChanged = "billing.subscription.features-changed";
    /// <summary>
    /// The only key under the jobs prefix.
    /// </summary>
    public const string JobItemSuggestionsUpdated = "jobs.item-suggestions.updated";
    public const string OrganizationCreated = "organization.created";
    /// <summary>
    /// Invite and member keys follow organization.&lt;area&gt;.&lt;past-tense verb&gt;.
    /// </summary>
    public const string InviteCreated = "organization.invite.created";
    public const string InviteResent = "organization.invite.resent";
    public const string InviteUpdated = "organization.invite.updated";
    public const string InviteRevoked = "organization.invite.revoked";
    public const string MemberJoined = "organization.member.joined";
    public const string MemberUpdated = "organization.member.updated";
    public const string MemberRemoved = "organization.member.removed";
    public const string MemberLeft = "organization.member.left";
    /// <summary>
    /// Ownership transfer has its own area segment.
    /// </summary>
    public const string OwnershipTransferred = "organization.ownership.transferred";
    /// <summary>
    /// Access keys nest one level deeper, with group, group-rule, member-rule and member-group
    /// areas under organization.access.
    /// </summary>
    public const string AccessGroupCreated = "organization.access.group.created";
    public const string AccessGroupUpdated = "organization.access.group.updated";
    public const string AccessGroupDeleted = "organization.access.group.deleted";
    public const string AccessGroupRuleChanged = "organization.access.group-rule.changed";
    public const string AccessMemberRuleChanged = "organization.access.member-rule.changed";
    public const string AccessMemberGroupChanged = "organization.access.member-group.changed";
}

/*
 * Pins down the permission grammar: which strings are keys, how selectors match keys, which
 * selectors are refused, and which combinations a PermissionDecision accepts. Keys are
 * dot-separated lowercase segments. A selector is a key, a key ending in ".*", or "*" alone.
 */
using CyvaTia.Security.Permissions;
using CyvaTia.Security.Permissions.Decisions;

namespace Base.Tests;

public sealed class PermissionTests
{
    [Theory]
    [InlineData("jobs", true)]
    [InlineData("jobs.items.v2", true)]
    [InlineData("", false)]
    [InlineData("Jobs.view", false)]
    [InlineData("jobs.", false)]
    [InlineData(".jobs", false)]
    [InlineData("jobs..view", false)]
    [InlineData("jobs.2view", false)]
    [InlineData("jobs.*", false)]
    [InlineData("jobs-view", false)]
    public void Keys_follow_the_dotted_lowercase_syntax(string text, bool valid)
    {
        // Each segment must start with a lowercase letter and may then hold digits, so v2 passes.
        // Empty segments, a leading digit, capitals, hyphens and wildcards all fail.
        Assert.Equal(valid, PermissionKey.TryParse(text, out _));
        // This string is 129 characters in all, and the key parser refuses it.
        Assert.False(PermissionKey.TryParse("a" + new string('b', 128), out _));
    }

    /// <summary>
    /// A subtree selector matches only keys below its prefix. jobs.* covers jobs.items.edit but not
    /// jobs itself, and it misses jobsx.view because matching is done on whole segments.
    /// </summary>
    [Theory]
    [InlineData("*", "jobs", true)]
    [InlineData("jobs.view", "jobs.view", true)]
    [InlineData("jobs.view", "jobs.view.all", false)]
    [InlineData("jobs.*", "jobs.items.edit", true)]
    [InlineData("jobs.*", "jobs", false)]
    [InlineData("jobs.*", "jobsx.view", false)]
    public void Selectors_match_exact_keys_subtrees_and_everything(string selector, string permission, bool matches)
        => Assert.Equal(matches, PermissionSelector.Parse(selector).Matches(PermissionKey.Parse(permission)));

    [Theory]
    [InlineData("jobs.*.*")]
    [InlineData(".*")]
    [InlineData("jo*")]
    [InlineData("*.view")]
    public void Malformed_selectors_are_refused(string selector)
    {
        // A wildcard is allowed only as the whole final segment, after at least one key segment.
        // Grant runs the same check and throws FormatException.
        Assert.False(PermissionSelector.TryParse(selector, out _));
        Assert.Throws<FormatException>(() => PermissionRule.Grant(selector));
    }

    [Fact]
    public void Decisions_keep_their_reason_consistent_with_the_selectors()
    {
        // An InvalidPermission decision keeps the raw text it was given and is not allowed.
        var invalid = new PermissionDecision("Not A Key", PermissionDecisionReason.InvalidPermission, 0);
        Assert.False(invalid.IsAllowed);
        Assert.Equal("Not A Key", invalid.Permission);

        var deny = new PermissionDecision("jobs.view", PermissionDecisionReason.ExplicitDeny, 3, ["jobs.view", "jobs.*", "jobs.view"]);
        Assert.False(deny.IsAllowed);
        // Matching selectors are de-duplicated and reordered, so the repeated jobs.view is kept
        // once and jobs.* comes first.
        Assert.Equal(["jobs.*", "jobs.view"], deny.MatchingSelectors);
        Assert.True(new PermissionDecision("jobs.view", PermissionDecisionReason.ExplicitGrant, 3, ["*"]).IsAllowed);

        // An explicit decision needs at least one selector, and each selector must match the
        // permission.
        Assert.Throws<ArgumentException>(() => new PermissionDecision("jobs.view", PermissionDecisionReason.ExplicitDeny, 0));
        Assert.Throws<ArgumentException>(() => new PermissionDecision("jobs.view", PermissionDecisionReason.ExplicitDeny, 0, ["quotes.*"]));
        // DeniedByDefault must list no selectors.
        Assert.Throws<ArgumentException>(() => new PermissionDecision("jobs.view", PermissionDecisionReason.DeniedByDefault, 0, ["jobs.*"]));
        // Only InvalidPermission accepts text that is not a key. With any other reason the text is
        // parsed, and a bad key throws FormatException.
        Assert.Throws<FormatException>(() => new PermissionDecision("Not A Key", PermissionDecisionReason.ExplicitDeny, 0, ["*"]));
        // The third argument must not be negative.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PermissionDecision("jobs.view", PermissionDecisionReason.Unrestricted, -1));
    }
}

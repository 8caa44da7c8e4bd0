/*
 * Turns the signed-in user's session and the selected organisation's state into bindable
 * properties for the workspace shell: account identity, the organisation switcher list,
 * per-feature permission flags and a read-only subscription banner. The constructor refreshes
 * account, organisation and access in that order, and the access refresh ends by recomputing the
 * banner. SetSubscriptionPage records which page is on screen and recomputes the banner.
 * MembershipDisplay and HasMultipleOrganizations are computed on read from the organisation store,
 * and RefreshOrganizationProjection announces their changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Organizations;
using CyvaTia.Security.Permissions.Snapshots;
using System.Globalization;

namespace JobTracker.Client.Core.ViewModels.Workspace;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    private readonly UserSessionStore _session;
    private readonly OrganizationSessionStore _organizationSession;
    private readonly TimeProvider _clock;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _accountInitials = "JT";
    [ObservableProperty] private string? _profileImageVersion;
    [ObservableProperty] private string _welcomeTitle = "Welcome back";
    [ObservableProperty] private string _organizationName = "No organisation";
    [ObservableProperty] private string _organizationInitials = "JT";
    [ObservableProperty] private string? _organizationLogoImageVersion;
    [ObservableProperty] private bool _canViewJobs, _canViewCustomers, _canViewInventory;
    [ObservableProperty] private bool _canViewQuotes, _canViewInvoices;
    [ObservableProperty] private bool _canInviteMembers, _canViewMembers;
    [ObservableProperty] private bool _canManageMembers, _canViewActivity;
    [ObservableProperty] private bool _canManageAccess, _canViewOrganizationDetails;
    [ObservableProperty] private bool _canEditOrganizationDetails;
    [ObservableProperty] private bool _canOpenOrganizationSettings;
    [ObservableProperty] private bool _showSubscriptionBanner;
    [ObservableProperty] private bool _inSubscriptionGrace;
    [ObservableProperty] private string _subscriptionBannerTitle = "";
    [ObservableProperty] private string _subscriptionBannerDetail = "";
    [ObservableProperty] private string _subscriptionBannerAction = "";
    /// <summary>
    /// Feature key of the page on screen, compared ordinally with the subscription's
    /// EditableFeatures. When it is null, the banner appears only for an account-wide restriction.
    /// </summary>
    private string? _visibleFeature;
    /// <summary>
    /// While true, the banner is hidden whatever the subscription state.
    /// </summary>
    private bool _billingPageVisible;
    public string MembershipDisplay => _organizationSession.Selected is null
        ? "Not connected"
        : _organizationSession.Selected.IsOwner
            ? "Owner"
            : "Member";
    /// <summary>
    /// Uses the local system time, not _clock. In an English culture this gives text such as
    /// "MONDAY · 3 MARCH".
    /// </summary>
    public string TodayDisplay => DateTime.Now
        .ToString("dddd · d MMMM", CultureInfo.CurrentCulture)
        .ToUpperInvariant();
    /// <summary>
    /// TodayDisplay has no backing field, so bindings re-read it only when this raises the change,
    /// for example after midnight.
    /// </summary>
    public void RefreshCalendar() => OnPropertyChanged(nameof(TodayDisplay));
    /// <summary>
    /// Set once in the constructor. Unlike OrganizationId, it does not follow later changes to the
    /// selection.
    /// </summary>
    public bool HasOrganization { get; }
    public Guid? OrganizationId => _organizationSession.Selected?.OrganizationId;
    public IReadOnlyList<WorkspaceOrganizationChoice> Organizations { get; private set; } = Array.Empty<WorkspaceOrganizationChoice>();
    public bool HasMultipleOrganizations => _organizationSession.Organizations.Count > 1;
    public WorkspaceViewModel(
        UserSessionStore session,
        OrganizationSessionStore organizationSession,
        TimeProvider? clock = null)
    {
        _session = session;
        _organizationSession = organizationSession;
        // This clock is read only for the grace-period countdown in RefreshSubscriptionBanner.
        _clock = clock ?? TimeProvider.System;
        RefreshAccountProjection();
        HasOrganization = organizationSession.Selected is not null;
        RefreshOrganizationProjection();
        RefreshOrganizationAccess();
    }
    public void RefreshAccountProjection()
    {
        DisplayName = _session.DisplayName;
        Email = _session.Email;
        // Built from the display name assigned just above.
        AccountInitials = WorkspaceOrganizationChoice.InitialsFor(DisplayName);
        ProfileImageVersion = _session.ProfileImageVersion;
        // GetFirstName falls back to "there", giving "Welcome back, there" for a blank name.
        WelcomeTitle = "Welcome back, " + GetFirstName(_session);
    }

    public void RefreshOrganizationProjection()
    {
        OrganizationName = _organizationSession.Selected?.Name ?? "No organisation";
        OrganizationInitials = WorkspaceOrganizationChoice.InitialsFor(OrganizationName);
        var projection = WorkspaceOrganizationChoice.From(_organizationSession);
        // Null when no choice is marked current, for example when no organisation is selected.
        OrganizationLogoImageVersion = projection.FirstOrDefault(choice => choice.IsCurrent)?.LogoImageVersion;
        // The list is replaced and announced only when its elements differ under the type's
        // default equality, so an unchanged switcher is not rebound on every refresh.
        if (!Organizations.SequenceEqual(projection))
        {
            Organizations = projection;
            OnPropertyChanged(nameof(Organizations));
        }
        // Both properties read the store directly, so their changes must be raised here by hand.
        OnPropertyChanged(nameof(MembershipDisplay));
        OnPropertyChanged(nameof(HasMultipleOrganizations));
    }
    public void RefreshOrganizationAccess()
    {
        // With no selected organisation the snapshot is null, and every flag below becomes false.
        EffectivePermissionSnapshot? snapshot =
            _organizationSession.Selected?.PermissionSnapshot;
        // Comparing with true turns a null result into false.
        CanViewJobs = snapshot?.Can("jobs.view") == true;
        CanViewCustomers = snapshot?.Can("customers.view") == true;
        CanViewInventory = snapshot?.Can("inventory.view") == true;
        CanViewInvoices = snapshot?.Can("invoices.view") == true;
        CanViewQuotes = snapshot?.Can("quotes.view") == true;
        CanInviteMembers = snapshot?.Can(
            "organisation.members.invite") == true;
        CanViewMembers = snapshot?.Can(
            "organisation.members.view") == true;
        CanManageMembers = snapshot?.Can(
            "organisation.members.manage") == true;
        CanViewActivity = snapshot?.Can(
            "organisation.activity.view") == true;
        CanManageAccess = snapshot?.Can(
            "organisation.access.manage") == true;
        CanViewOrganizationDetails = snapshot?.Can(
            "organisation.details.view") == true;
        CanEditOrganizationDetails = snapshot?.Can(
            "organisation.details.edit") == true;
        // && binds tighter than ||, so job suggestions count only together with jobs.view. If only
        // jobs.view is granted, with no suggestions, details or inventory permission, the result
        // is false.
        bool canOpenOrganisation =
            CanViewOrganizationDetails ||
            CanViewInventory ||
            CanViewJobs && snapshot?.Can(
                "jobs.suggestions.view") == true;
        // Owners, and any organisation that has a subscription, can open settings even without
        // those permissions.
        CanOpenOrganizationSettings = canOpenOrganisation ||
            _organizationSession.Selected is
                { IsOwner: true } or
                { Subscription: not null };
        // The banner depends on the selected subscription, so every access refresh recomputes it.
        RefreshSubscriptionBanner();
    }
    public void SetSubscriptionPage(string? feature, bool billingVisible)
    {
        // Call this on each navigation so the banner matches the visible page.
        _visibleFeature = feature;
        _billingPageVisible = billingVisible;
        RefreshSubscriptionBanner();
    }
    public void RefreshSubscriptionBanner()
    {
        var selected = _organizationSession.Selected;
        var subscription = selected?.Subscription;
        // With no subscription, or with billing on screen, both banner flags are cleared. The text
        // properties keep their earlier values.
        if (_billingPageVisible || subscription is null)
        {
            ShowSubscriptionBanner = false;
            InSubscriptionGrace = false;
            return;
        }
        var now = _clock.GetUtcNow().UtcDateTime;
        var countdown = SubscriptionGracePeriod.Countdown(
            subscription.GraceUntilUtc,
            now);
        // Grace requires a countdown and at least one editable feature. With no editable features
        // the workspace is treated as fully read-only instead.
        InSubscriptionGrace = countdown is not null &&
            subscription.EditableFeatures.Length > 0;
        // The pattern also unwraps GraceUntilUtc, which the deadline text needs.
        if (InSubscriptionGrace &&
            subscription.GraceUntilUtc is { } graceUntil)
        {
            ShowSubscriptionBanner = true;
            SubscriptionBannerTitle =
                $"Payment overdue · {countdown} before read-only";
            SubscriptionBannerDetail =
                "Editing continues until " +
                SubscriptionGracePeriod.LocalDeadline(
                    graceUntil) + ".";
            // The ! is sound here because a non-null subscription came from selected.
            SubscriptionBannerAction = selected!.IsOwner
                ? subscription.CanSubscribe
                    ? "Resubscribe"
                    : "Update payment"
                : "View billing";
            return;
        }
        // The restriction is account-wide when nothing is editable or the grace end has passed.
        // For example, EditableFeatures ["jobs"] with a grace end in the past gives "Read-only
        // workspace".
        bool accountWideRestriction =
            subscription.EditableFeatures.Length == 0 ||
            subscription.GraceUntilUtc is { } endedGrace &&
                endedGrace <= now;
        // Without an account-wide restriction, the banner shows only for a visible feature that is
        // not editable. For example, visible "invoices" with EditableFeatures ["jobs"] gives
        // "Read-only section".
        ShowSubscriptionBanner = accountWideRestriction ||
            _visibleFeature is not null && !subscription.EditableFeatures.Contains(
                _visibleFeature,
                StringComparer.Ordinal);
        // When hidden, the title, detail and action keep their previous values.
        if (!ShowSubscriptionBanner)
        {
            return;
        }
        SubscriptionBannerTitle = accountWideRestriction
            ? "Read-only workspace"
            : "Read-only section";
        SubscriptionBannerDetail = selected!.IsOwner
            ? accountWideRestriction
                ? "Your records are available to view. A subscription enables editing."
                : "Your current plan allows viewing here. Change plans to enable editing."
            : "You can view records. Your organisation owner manages the subscription.";
        SubscriptionBannerAction = selected.IsOwner
            ? subscription.CanSubscribe
                ? "Subscribe now"
                : "Manage billing"
            : "View billing";
    }
    /// <summary>
    /// Returns the first space-separated word. RemoveEmptyEntries skips leading spaces, so "  Ana
    /// Lee" gives "Ana". The blank check guarantees at least one entry, so [0] is in range.
    /// </summary>
    private static string GetFirstName(UserSessionStore session)
    {
        if (string.IsNullOrWhiteSpace(session.DisplayName))
        {
            return "there";
        }
        return session.DisplayName
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
    }
}

/*
 * Loads an organisation's subscription through the connection service and turns it into status
 * text, a plan picker and subscribe or manage actions. RefreshAsync fetches billing into _billing,
 * then RefreshCountdown derives Status and StatusDetail, and RefreshPlanPresentation raises change
 * notifications for the computed plan properties. OpenAsync asks the server for a billing page URL
 * and returns it only when it is an HTTPS URL on the expected Stripe host. Both async methods
 * share the IsBusy guard, and after each await they check again that the session still points at
 * the same organisation, dropping the result if it does not.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Billing;
using JobTracker.Shared.DTOs.Billing;
using JobTracker.Shared.Enums.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>
/// Presents Stripe organisation billing without handling card details in the application.
/// </summary>
public sealed partial class OrganizationBillingViewModel : ObservableObject
{
    /// <summary>
    /// Captured once at construction; Guid.Empty when no organisation is selected, which keeps
    /// IsCurrent false and turns every refresh and open into a no-op.
    /// </summary>
    private readonly Guid _organizationId;
    private readonly OrganizationSessionStore _session;
    private readonly IConnectionService _connection;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Last successful billing response; null before the first load and after ShowUnavailable,
    /// which hides the current plan and stops status updates.
    /// </summary>
    private OrganizationBillingDto? _billing;

    [ObservableProperty] private string _status;
    [ObservableProperty] private string _statusDetail;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))] private string _message;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _canManage;
    [ObservableProperty] private bool _canSubscribe;
    [ObservableProperty] private IReadOnlyList<BillingPlanDto> _plans;
    [ObservableProperty] private BillingPlanDto? _selectedPlan;

    public OrganizationBillingViewModel(
        OrganizationSessionStore session,
        IConnectionService connection,
        TimeProvider? clock = null)
    {
        _session = session;
        _connection = connection;
        _clock = clock ?? TimeProvider.System;
        _organizationId = _session.Selected?.OrganizationId ?? Guid.Empty;
        _status = "Loading subscription";
        _statusDetail = "";
        _message = "";
        _plans = [];
    }

    /// <summary>
    /// Goes false if the session switches organisation while a request is in flight, so results for
    /// the old organisation are ignored.
    /// </summary>
    private bool IsCurrent => _organizationId != Guid.Empty && _session.Selected?.OrganizationId == _organizationId;
    private bool IsCurrentOwner => IsCurrent && _session.Selected!.IsOwner;
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    /// <summary>
    /// A picker is only needed when there is a choice, so a single plan is shown without one.
    /// </summary>
    public bool ShowPlanPicker => Plans.Count > 1;

    /// <summary>
    /// True when there is a plan to show — a browsable plan, or the plan currently attached.
    /// </summary>
    public bool ShowPlan => SelectedPlan is not null || _billing?.PlanName is not null;

    /// <summary>
    /// The plan being viewed — the picked plan when browsing, the current one otherwise.
    /// </summary>
    public string PlanTitle => SelectedPlan?.Name ?? _billing?.PlanName ?? "";
    /// <summary>
    /// MonthlyAmount is in minor units: a nzd plan with 2500 shows as NZ$25, and a usd plan with
    /// 1999 shows as USD 19.99; other currencies get their uppercase code and a space.
    /// </summary>
    public string PlanPrice => SelectedPlan is { } plan ? $"{(plan.Currency == "nzd" ? "NZ$" : plan.Currency.ToUpperInvariant() + " ")}{plan.MonthlyAmount / 100m:0.##}" : "";
    /// <summary>
    /// The picked plan's features win over the current billing features; empty keys are skipped and
    /// only the first letter is capitalised, so "invoices" becomes "Invoices".
    /// </summary>
    public string[] FeatureNames => (SelectedPlan?.Features ?? _billing?.Features ?? [])
        .Where(key => key.Length > 0)
        .Select(key => char.ToUpperInvariant(key[0]) + key[1..])
        .ToArray();
    public bool ShowPrice => SelectedPlan is not null;
    public bool ShowFeatures => FeatureNames.Length > 0;

    public string SubscribeLabel => _billing?.Status == "canceled" ? "Resubscribe" : "Subscribe";

    /// <summary>
    /// The computed plan properties don't notify on their own, so each selection change raises them
    /// again.
    /// </summary>
    partial void OnSelectedPlanChanged(BillingPlanDto? value) => RefreshPlanPresentation();

    /// <summary>
    /// Needed after any change to SelectedPlan, Plans or _billing, because the derived properties
    /// read those values directly.
    /// </summary>
    private void RefreshPlanPresentation()
    {
        OnPropertyChanged(nameof(ShowPlanPicker));
        OnPropertyChanged(nameof(ShowPlan));
        OnPropertyChanged(nameof(PlanTitle));
        OnPropertyChanged(nameof(PlanPrice));
        OnPropertyChanged(nameof(ShowPrice));
        OnPropertyChanged(nameof(FeatureNames));
        OnPropertyChanged(nameof(ShowFeatures));
        OnPropertyChanged(nameof(SubscribeLabel));
    }

    public async Task RefreshAsync()
    {
        // Ignores overlapping refreshes and refreshes for an organisation that is no longer
        // selected.
        if (IsBusy || !IsCurrent) return;
        IsBusy = true;
        Message = "";
        try
        {
            var result = await _connection!.SendRequestAsync<CommandResponse<OrganizationBillingDto>>(
                new GetOrganizationBillingRequest { OrganizationId = _organizationId });
            // The session may have changed during the await; a stale result is discarded without
            // touching any state.
            if (!IsCurrent) return;
            if (result is not { Success: true, Data: { } billing })
            {
                ShowUnavailable(result!.ErrorMessage ?? "Could not load subscription details.");
                return;
            }
            _billing = billing;
            // Must follow the _billing assignment because RefreshCountdown reads that field.
            RefreshCountdown();
            // Keeps the user's pick across refreshes when the same price is still offered,
            // otherwise falls back to the first plan.
            var selectedId = SelectedPlan?.PriceId;
            // Non-owners get no plans, so they see neither a picker nor a price and cannot
            // subscribe.
            IReadOnlyList<BillingPlanDto> plans = IsCurrentOwner ? billing.Plans : [];
            Plans = plans;
            SelectedPlan = plans.FirstOrDefault(p => p.PriceId == selectedId) ?? plans.FirstOrDefault();
            CanSubscribe = IsCurrentOwner && billing.CanSubscribe && SelectedPlan is not null;
            CanManage = IsCurrentOwner && billing.CanManage;
            RefreshPlanPresentation();
            // Flags an owner who is allowed to subscribe but has no plan to choose.
            if (IsCurrentOwner && billing.CanSubscribe && Plans.Count == 0)
                Message = "No monthly JobTracker plans are available in Stripe.";
        }
        catch (Exception)
        {
            // A network failure is shown only if the same organisation is still selected.
            if (IsCurrent) ShowUnavailable("Could not reach JobTracker. Refresh to try again.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears billing, plans and actions together so no stale price, features or buttons survive a
    /// failed load.
    /// </summary>
    private void ShowUnavailable(string message)
    {
        _billing = null;
        Plans = [];
        SelectedPlan = null;
        CanManage = CanSubscribe = false;
        Status = "Subscription unavailable";
        StatusDetail = "";
        Message = message;
        RefreshPlanPresentation();
    }

    /// <summary>
    /// Recomputes status from the stored billing and the current clock time without another
    /// request, so calling it again advances the overdue countdown.
    /// </summary>
    public void RefreshCountdown()
    {
        if (_billing is not { } billing || !IsCurrent) return;
        // Arm order matters: the guarded canceling and overdue arms come first. So past_due with
        // features, a grace time and a non-null Countdown shows "Payment overdue"; once Countdown
        // yields null it falls to "Read-only workspace". A cancellation whose end has passed falls
        // to "Subscription ended", and an unknown status falls to "Subscription needs attention".
        var now = _clock.GetUtcNow().UtcDateTime;
        (Status, StatusDetail) = billing.Status switch
        {
            "none" or "incomplete_expired" => ("Read-only workspace",
                IsCurrentOwner ? "Subscribe to create and edit records for your organisation."
                : "Your organisation owner can subscribe to enable editing."),
            "active" => ("Active subscription",
                "Your organisation has editing access to the features in its plan."),
            "trialing" => ("Trial in progress",
                "Your organisation can use the features included in its trial."),
            "canceling" when billing.ScheduledEndUtc is { } end && end > now => ("Cancellation scheduled",
                $"Editing continues until {SubscriptionGracePeriod.LocalDeadline(end)}. Your records remain available to view afterwards."),
            "unpaid" or "past_due" or "canceled" when billing.Features.Length > 0 &&
                billing.GraceUntilUtc is { } grace &&
                SubscriptionGracePeriod.Countdown(grace, now) is { } countdown =>
                ($"Payment overdue · {countdown}",
                $"Your records become read-only on {SubscriptionGracePeriod.LocalDeadline(grace)}."),
            "unpaid" or "past_due" or "paused" => ("Read-only workspace",
                "The organisation owner can manage the subscription to restore editing."),
            "canceled" or "canceling" => ("Subscription ended",
                "Your records are available to view. Resubscribing restores editing."),
            "incomplete" => ("Payment pending", "Editing becomes available when Stripe confirms payment."),
            "unconfigured" => ("Billing unavailable", "Subscription billing has not been set up on this server."),
            _ => ("Subscription needs attention", "Contact support to review this subscription.")
        };
    }

    /// <summary>
    /// Returns the page to open, or null when nothing should open; subscribe true asks for checkout
    /// of the selected plan, false asks for the management page.
    /// </summary>
    public async Task<Uri?> OpenAsync(bool subscribe)
    {
        // Only the current owner may open either page, and only when the matching flag from the
        // last refresh allows it.
        if (IsBusy || !IsCurrentOwner || (subscribe ? !CanSubscribe || SelectedPlan is null : !CanManage)) return null;
        IsBusy = true;
        Message = "";
        try
        {
            // PriceId is sent only for checkout; the management page request carries no plan.
            var result = await _connection!.SendRequestAsync<CommandResponse<string>>(
                new OpenOrganizationBillingAction
                {
                    OrganizationId = _organizationId,
                    PriceId = subscribe ? SelectedPlan!.PriceId : null
                });
            // Drops the response if the organisation or ownership changed during the await.
            if (!IsCurrentOwner) return null;
            // The URL must be absolute HTTPS on the default port, carry no user info and exactly
            // match the host for the requested page; anything else falls through to the error
            // message.
            if (result.Success && Uri.TryCreate(result.Data, UriKind.Absolute, out var uri) &&
                uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.IsDefaultPort &&
                uri.Host == (subscribe
                    ? "checkout.stripe.com"
                    : "billing.stripe.com"))
            {
                return uri;
            }
            Message = result.ErrorMessage ?? "Stripe could not open this billing page.";
        }
        catch (Exception)
        {
            if (IsCurrentOwner) Message = "Could not reach JobTracker. Refresh to try again.";
        }
        finally
        {
            IsBusy = false;
        }
        return null;
    }
}

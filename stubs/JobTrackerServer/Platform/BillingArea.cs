using JobTracker.Shared;
using JobTracker.Shared.Commands.Events.Organizations;
using JobTracker.Shared.Commands.Requests.Billing;
using JobTracker.Shared.DTOs.Billing;

namespace JobTracker.Server;

/// <summary>
/// Stands in for the server's Stripe billing: nothing is ever paid. Every organization answers "unpaid"; its
/// workspace stays editable until the grace deadline set at creation (setting Billing:GraceDays, default 7) and is
/// read-only after it. Checkout and the billing portal cannot be opened. Only the test route below (enabled by
/// Testing:Enabled=true) moves the deadline.
/// </summary>
public static class BillingArea
{
    /// <summary>The one plan offered, so an owner can pick it and reach the checkout, which then refuses.</summary>
    private static readonly BillingPlanDto[] Plans = [new("prod_standard", "price_standard", "standard", "Standard", "nzd", 4900, ["jobs", "quotes", "invoices", "customers", "inventory"])];

    public static void Map(RequestRouter router)
    {
        router.On<GetOrganizationBillingRequest, CommandResponse<OrganizationBillingDto>>((r, ctx) =>
        {
            if (!ctx.IsMember(r.OrganizationId)) return ctx.Fail<OrganizationBillingDto>(ErrorType.AccessDenied, "You are not a member of this organization.");
            var org = ctx.Store.Organizations[r.OrganizationId];
            var subscription = ctx.Store.Subscription(org, ctx.AccountId);
            // Status is always "unpaid" here, with no checkout link, where the server's billing
            // reports the organization's actual subscription.
            return ctx.Ok(new OrganizationBillingDto("unpaid", null!, org.GraceUntilUtc, null, org.OwnerId == ctx.AccountId, false, Plans, subscription.EditableFeatures));
        });
        router.On<OpenOrganizationBillingAction, CommandResponse<string>>((r, ctx) =>
        {
            if (!ctx.IsMember(r.OrganizationId)) return ctx.Fail<string>(ErrorType.AccessDenied, "You are not a member of this organization.");
            if (ctx.Store.Organizations[r.OrganizationId].OwnerId != ctx.AccountId) return ctx.Fail<string>(ErrorType.AccessDenied, "Only the owner can manage billing.");
            // After the member and owner checks pass, this always refuses, whereas the server's
            // billing opens checkout or the billing portal.
            return ctx.Fail<string>(ErrorType.ServiceUnavailable, "Billing is not available on this server, so checkout cannot be completed.");
        });
    }

    /// <summary>TEST ONLY: POST /test/organizations/{id}/grace-deadline {"GraceUntilUtc":"..."} (or ?graceUntilUtc=), when Testing:Enabled=true.</summary>
    public static void MapHttp(WebApplication app)
    {
        if (!app.Configuration.GetValue("Testing:Enabled", false)) return;
        app.MapPost("/test/organizations/{id:guid}/grace-deadline", async (Guid id, HttpContext http) =>
        {
            DateTime? until = DateTime.TryParse(http.Request.Query["graceUntilUtc"], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var q) ? q : null;
            if (until is null && http.Request.HasJsonContentType())
                until = (await http.Request.ReadFromJsonAsync<GraceRequest>())?.GraceUntilUtc?.ToUniversalTime();
            if (until is null) return Results.Text("Send GraceUntilUtc.", statusCode: 400);
            var store = http.RequestServices.GetRequiredService<ServerStore>();
            var pushes = new List<(Guid, string, object)>();
            WorkspaceSubscriptionDto subscription;
            lock (store.Sync)
            {
                if (!store.Organizations.TryGetValue(id, out var org)) return Results.Text("No such organization.", statusCode: 404);
                org.GraceUntilUtc = DateTime.SpecifyKind(until.Value, DateTimeKind.Utc);
                org.AccessRevision++;
                org.Activity.Add(new JobTracker.Shared.DTOs.Organizations.OrganizationActivityDto
                {
                    OrganizationActivityId = Guid.CreateVersion7(), EventKey = org.GraceUntilUtc > DateTime.UtcNow ? OrganizationActivityKeys.SubscriptionGrace : OrganizationActivityKeys.SubscriptionReadOnly,
                    ActorAccountId = org.OwnerId, ActorDisplayName = store.Accounts[org.OwnerId].DisplayName, CreatedUtc = DateTime.UtcNow,
                    Description = $"Editing allowed until {org.GraceUntilUtc:u}"
                });
                foreach (var member in org.Members.Keys)
                    pushes.Add((member, RequestRouter.WireName(nameof(OrganizationContextChangedEvent)), new OrganizationContextChangedEvent(org.Id, org.AccessRevision)));
                subscription = store.Subscription(org, org.OwnerId);
            }
            await store.Hub.DeliverAsync(pushes);
            return Results.Json(subscription);
        });
    }

    private sealed record GraceRequest(DateTime? GraceUntilUtc);
}

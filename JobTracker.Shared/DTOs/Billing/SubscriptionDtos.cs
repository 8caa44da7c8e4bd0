/*
 * Records describing the billing plans on offer and the subscription state of an organization or
 * workspace, each built positionally from its constructor arguments.
 */
using System.Collections.Generic;

namespace JobTracker.Shared.DTOs.Billing
{
    public sealed record BillingPlanDto(string ProductId, string PriceId, string Key, string Name, string Currency, long MonthlyAmount, string[] Features)
    {
        public override string ToString()
        {
            // MonthlyAmount is divided by 100 as a decimal, so 1999 in "usd" prints as "Name (USD
            // 19.99/month)".
            return $"{Name} ({Currency.ToUpperInvariant()} {MonthlyAmount / 100.0m:0.00}/month)";
        }
    }

    public sealed record OrganizationBillingDto(string Status, string PlanName, System.DateTime? GraceUntilUtc, System.DateTime? ScheduledEndUtc,
        bool CanSubscribe, bool CanManage, IReadOnlyList<BillingPlanDto> Plans, string[] Features);

    public sealed record WorkspaceSubscriptionDto(string[] EditableFeatures, bool CanSubscribe, System.DateTime? GraceUntilUtc);
}

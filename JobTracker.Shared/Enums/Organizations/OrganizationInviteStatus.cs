/*
 * Invite delivery states explicitly numbered 0 to 3; PendingDelivery is the default.
 */
namespace JobTracker.Shared.Enums.Organizations;

public enum OrganizationInviteStatus
{
    PendingDelivery = 0,
    Delivered = 1,
    DeliveryFailed = 2,
    Expired = 3,
}

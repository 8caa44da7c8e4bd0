/*
 * Notification carrying one organization id and its access revision number.
 */
namespace JobTracker.Shared.Commands.Events.Organizations;

public sealed record OrganizationContextChangedEvent(Guid OrganizationId, long AccessRevision) : INotificationCommand;

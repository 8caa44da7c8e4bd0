/*
 * Notification naming an organization, a change kind and optionally one record id.
 */
using JobTracker.Shared.Enums;

namespace JobTracker.Shared.Commands.Events;

public sealed record WorkspaceChangedEvent(
    Guid OrganizationId,
    WorkspaceChangeKind Kind,
    Guid? RecordId = null) : INotificationCommand;

/*
 * Wraps one organisation activity record for display, passing its fields through unchanged and
 * adding a local-time label for when the change was made.
 */
using System;
using System.Globalization;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>A display-only organisation activity row.</summary>
public sealed class OrganizationActivityEntryViewModel
{
    private readonly OrganizationActivityDto _activity;

    public OrganizationActivityEntryViewModel(OrganizationActivityDto activity) => _activity = activity;

    public Guid OrganizationActivityId => _activity.OrganizationActivityId;
    public string PermissionKey => _activity.PermissionKey;
    public string EventKey => _activity.EventKey;
    public string ActorDisplayName => _activity.ActorDisplayName;
    public string SubjectDisplayName => _activity.SubjectDisplayName;
    public string Description => _activity.Description;
    public DateTime CreatedUtc => _activity.CreatedUtc;

    /// <summary>
    /// ToLocalTime converts from UTC, treating an unspecified Kind as UTC; the format gives the day
    /// without a leading zero, an abbreviated month and a 24-hour time in the current culture.
    /// </summary>
    public string CreatedDisplay => CreatedUtc.ToLocalTime().ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentCulture);
}

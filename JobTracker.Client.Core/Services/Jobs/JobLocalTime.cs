/*
 * Chooses a job's due or appointment date and time, then converts that wall-clock moment from the
 * job's stored time zone into the caller's zone.
 */
using System;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Client.Core.Services.Jobs;

/// Projects a job's stored zone-local schedule into the caller's clock.
internal static class JobLocalTime
{
  public static (DateOnly? Date, TimeOnly? Time) From(JobDetailsDto details, TimeZoneInfo localZone)
  {
    // Workshop jobs read the due fields; every other work setting reads the appointment fields.
    var isDue = details.WorkSetting == JobWorkSetting.Workshop;
    var date = isDue ? details.DueDate : details.AppointmentDate;
    var time = isDue ? details.DueTime : details.AppointmentTime;

    // Without both a date and a time, or without a zone id, the chosen values come back
    // unconverted.
    if (date is null || time is null || string.IsNullOrWhiteSpace(details.TimeZoneId))
      return (date, time);

    var zone = TimeZoneInfo.FindSystemTimeZoneById(details.TimeZoneId);
    var moment = TimeZoneInfo.ConvertTime(date.Value.ToDateTime(time.Value), zone, localZone);
    return (DateOnly.FromDateTime(moment), TimeOnly.FromDateTime(moment));
  }
}

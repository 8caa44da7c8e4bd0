/*
 * Builds the map from placeholder name to text for a job card template, all from one JobCardDto.
 * Values that may be null, such as the contact's phone or the company details, are turned into
 * empty strings with the ?? operator. Dates and times are formatted here or in JobDateTimeText.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Client.Avalonia.Services.Printing;

/// <summary>
/// The text for each job card template placeholder (JobCardTemplateFormat.Placeholders), read the
/// way the built-in job card shows it.
/// </summary>
public static class JobCardValues
{
    public static Dictionary<string, string> From(JobCardDto card)
    {
        var job = card.Job;
        var details = job.Details;
        var contact = details.Contact;
        // On-site jobs show the appointment; workshop jobs show the due date and time.
        var onSite = details.WorkSetting == JobWorkSetting.OnSite;
        // For example, an on-site job that has both an appointment and a due date shows the
        // appointment; a workshop job shows the due date.
        var date = onSite ? details.AppointmentDate : details.DueDate;
        var time = onSite ? details.AppointmentTime : details.DueTime;
        // JobDate and JobTime are empty when that value is null, while JobDateTime passes both to
        // JobDateTimeText.Schedule. In an English culture the time 14:05 prints as "2:05 PM".
        // CustomerName falls back to the contact name when the card's name is blank, and
        // CompanyLogo is always an empty string in this map.
        return new()
        {
            ["JobNumber"] = job.JobReference,
            ["JobTitle"] = details.Title,
            ["JobDescription"] = details.Description,
            ["Notes"] = details.Notes,
            ["JobSetting"] = onSite ? "Mobile" : "Workshop",
            ["JobDate"] = date is { } day ? JobDateTimeText.Date(day) : string.Empty,
            ["JobTime"] = time?.ToString("h:mm tt", CultureInfo.CurrentCulture) ?? string.Empty,
            ["JobDateTime"] = JobDateTimeText.Schedule(date, time),
            ["JobAddress"] = details.ServiceAddress,
            ["Status"] = job.Status.ToString(),
            // One item a line, each with a box to tick when the job is done.
            ["Items"] = string.Join("\n", details.Items.Select(item => "☐ " + item.Name)),
            ["QuickJob"] = job.SourceNotes ?? string.Empty,
            ["CustomerName"] = string.IsNullOrWhiteSpace(card.CustomerName) ? contact.Name : card.CustomerName,
            ["CustomerReference"] = details.CustomerReference,
            ["AssignedTo"] = job.AssignedToName ?? string.Empty,
            ["ContactName"] = contact.Name,
            ["Phone"] = contact.Phone ?? string.Empty,
            ["Email"] = contact.Email ?? string.Empty,
            ["PostalAddress"] = contact.Address ?? string.Empty,
            ["CompanyName"] = card.CompanyName,
            ["CompanyAddress"] = card.CompanyAddress ?? string.Empty,
            ["CompanyPhone"] = card.CompanyPhone ?? string.Empty,
            ["CompanyMobile"] = card.CompanyMobile ?? string.Empty,
            ["CompanyEmail"] = card.CompanyEmail ?? string.Empty,
            ["CompanyWebsite"] = card.CompanyWebsite ?? string.Empty,
            ["CompanyLogo"] = string.Empty
        };
    }
}

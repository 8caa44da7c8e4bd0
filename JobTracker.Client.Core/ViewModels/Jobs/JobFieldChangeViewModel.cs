/*
 * Turns one field-change record into display text. Name picks a fixed label for each JobField and
 * uses "Job details" for any value it does not list. Before and After both pass through Display.
 * Display shows null or empty as "Not set" and the OnSite setting as "Mobile". For Schedule
 * changes it tries a date-only parse and then a round-trip timestamp parse, and keeps the raw text
 * when neither matches.
 */
using System;
using System.Globalization;
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Client.Core.ViewModels.Jobs;

/// <summary>One human-readable history change.  Plain display values are
/// supplied by the server so notes, references and address formatting need no
/// client enum tables.</summary>
public sealed class JobFieldChangeViewModel(JobFieldChangeDto change)
{
    public string Name => change.Field switch
    {
        JobField.Title => "Job title",
        JobField.Description => "Job description",
        JobField.Notes => "Notes",
        JobField.CustomerName => "Customer name",
        JobField.Phone => "Phone",
        JobField.Email => "Email",
        JobField.CustomerAddress => "Postal address",
        JobField.Setting => "Job setting",
        JobField.JobAddress => "Job address",
        JobField.Schedule => "Date and time",
        JobField.Status => "Status",
        JobField.CustomerReference => "Customer reference",
        JobField.AssignedTo => "Assigned to",
        JobField.Items => "Items",
        JobField.WorkDone => "Work completed",
        JobField.PerformedBy => "Performed by",
        JobField.AccountedItems => "Items returned / accounted for",
        JobField.Archived => "Archive state",
        JobField.LinkedCustomer => "Linked customer",
        JobField.LinkedContact => "Linked contact",
        _ => "Job details",
    };

    public string Before => Display(change.Before);

    public string After => Display(change.After);

    private string Display(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "Not set";
        }

        // The value arrives as text, so it is compared with the enum member's name. Any other
        // Setting value, and OnSite under any other field, falls through unchanged.
        if (change.Field == JobField.Setting && value == nameof(JobWorkSetting.OnSite))
        {
            return "Mobile";
        }

        // For Schedule the exact "yyyy-MM-dd" pattern is tried first. A full timestamp fails that
        // pattern and goes on to the "O" arm, which uses RoundtripKind so the parsed DateTime
        // keeps the kind it was written with. Text that fits neither pattern, and every
        // non-Schedule field, is returned as given.
        return change.Field switch
        {
            JobField.Schedule when DateOnly.TryParseExact(value, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                => JobDateTimeText.Date(date),
            JobField.Schedule when DateTime.TryParseExact(value, "O",
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)
                => JobDateTimeText.LocalTimestamp(time),
            _ => value,
        };
    }
}

/*
 * Defines the placeholder set for job card spreadsheet templates and passes validation and
 * placeholder matching straight through to SpreadsheetTemplateFormat, reusing its media type and
 * size limit so job card files follow the same rules as other spreadsheet templates.
 */
using System.Text.RegularExpressions;

namespace JobTracker.Shared.Printing;

public static class JobCardTemplateFormat
{
    public const string MediaType = SpreadsheetTemplateFormat.MediaType;
    public const int MaximumBytes = SpreadsheetTemplateFormat.MaximumBytes;

    public static IReadOnlyList<string> Placeholders { get; } = Array.AsReadOnly(new[]
    {
        "JobNumber", "JobTitle", "JobDescription", "Notes", "JobSetting", "JobDate",
        "JobTime", "JobDateTime", "JobAddress", "Status", "Items", "QuickJob",
        "CustomerName", "CustomerReference", "AssignedTo", "ContactName", "Phone",
        "Email", "PostalAddress", "CompanyName", "CompanyAddress", "CompanyPhone",
        "CompanyMobile", "CompanyEmail", "CompanyWebsite", "CompanyLogo"
    });

    public static string? Validate(byte[] bytes)
        => SpreadsheetTemplateFormat.Validate(bytes, Placeholders, "JobNumber");
    public static Regex Placeholder() => SpreadsheetTemplateFormat.Placeholder();
}

using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Avalonia.Models.Printing;

/// <summary>
/// Static printable sample job card.
/// </summary>
public static class JobCardExample
{
    /// <summary>
    /// Creates the print-design sample.
    /// </summary>
    public static JobCardDto Create() =>
        new()
        {
            CompanyName = "Example Services",
            CompanyAddress = "24 Workshop Road, Wellington 6011",
            CompanyPhone = "04 555 0100",
            CompanyEmail = "office@example.test",
            CompanyWebsite = "example.test",
            CustomerName = "Harbour Engineering",
            Job = new JobDto
            {
                JobNumber = "261009001",
                Details = new JobDetailsDto
                {
                    Title = "Replace laptop battery and test charging",
                    CustomerReference = "PO-2026-1042",
                    Description = "Replace the worn battery, check the charging socket and run a full charging test. Contact the customer before carrying out any additional repairs.",
                    Contact = new JobContactDto
                    {
                        Name = "Alex Morgan",
                        Phone = "021 555 0101",
                        Email = "alex@example.test",
                        Address = "18 Harbour Lane, Wellington 6011"
                    },
                    ServiceAddress = "24 Workshop Road, Wellington 6011",
                    DueDate = new DateOnly(2026, 10, 16),
                    DueTime = new TimeOnly(14, 30),
                    Notes = "Customer will collect on Friday afternoon.",
                    Items =
                    [
                        new JobItemDto { Name = "Laptop" },
                        new JobItemDto { Name = "Charger" },
                        new JobItemDto { Name = "Laptop bag" }
                    ]
                }
            }
        };
}

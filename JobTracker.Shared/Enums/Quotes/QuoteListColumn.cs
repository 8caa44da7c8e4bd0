namespace JobTracker.Shared.Enums.Quotes;

/// <summary>Appended only; never renumber. Expires is deliberately last.</summary>
public enum QuoteListColumn
{
    /// <summary>
    /// The next column takes value 10.
    /// </summary>
    Quote = 0,
    Title = 1,
    Recipient = 2,
    Status = 3,
    Revision = 4,
    Currency = 5,
    Total = 6,
    Created = 7,
    Updated = 8,
    Expires = 9
}

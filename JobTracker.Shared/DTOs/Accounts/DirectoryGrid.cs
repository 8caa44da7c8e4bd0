namespace JobTracker.Shared.DTOs.Accounts;

/// <summary>Stable directory table identity. Values are a cache identity and must not be renumbered.</summary>
public enum DirectoryGridKind
{
    /// <summary>
    /// Numbered from zero and contiguous; a new table takes the next value, 13.
    /// </summary>
    PermissionGroups = 0,
    Members = 1,
    Invitations = 2,
    GroupPermissions = 3,
    MemberPermissions = 4,
    GroupMembers = 5,
    Activity = 6,
    SalesDocumentLines = 7,
    CustomerJobs = 8,
    RelatedJobs = 9,
    JobPicker = 10,
    CompletionSupplies = 11,
    CompletionHistory = 12
}

/// <summary>Values are a persisted cache identity; add at the end and never renumber.</summary>
public enum DirectoryColumn
{
    /// <summary>
    /// Shared by every directory table, so one column value can appear in several tables; a new
    /// column takes the next value, 32.
    /// </summary>
    Name = 0,
    Description = 1,
    MemberCount = 2,
    Email = 3,
    Position = 4,
    Groups = 5,
    Phone = 6,
    Joined = 7,
    Status = 8,
    Expires = 9,
    InvitedBy = 10,
    Permission = 11,
    EffectiveAccess = 12,
    Rule = 13,
    Membership = 14,
    Date = 15,
    Actor = 16,
    Subject = 17,
    Event = 18,
    Quantity = 19,
    Unit = 20,
    UnitPrice = 21,
    LineTax = 22,
    Discount = 23,
    Total = 24,
    Title = 25,
    Customer = 26,
    JobNumber = 27,
    Link = 28,
    Stock = 29,
    Quote = 30,
    Version = 31
}

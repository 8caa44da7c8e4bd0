namespace JobTracker.Shared.DTOs.Organizations;

/// <summary>Purpose-specific lookup intent; kinds are intentionally not interchangeable.</summary>
public enum AddressLookupPurpose { OrganizationWorkplace, Job, Customer, Quote, Invoice }

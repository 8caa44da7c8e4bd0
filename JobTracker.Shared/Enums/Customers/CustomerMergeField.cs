/*
 * Customer merge fields, implicitly numbered 0 (Name) to 9 (PrimaryContact).
 */
namespace JobTracker.Shared.Enums.Customers;

public enum CustomerMergeField { Name, Phone, Mobile, Email, Website, AccountReference, PostalAddress, StreetAddress, Notes, PrimaryContact }

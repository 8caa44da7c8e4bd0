/*
 * Customer list columns with explicit values 0 to 11; reordering members keeps each value.
 */
namespace JobTracker.Shared.Enums.Customers;

public enum CustomerListColumn
{
    Customer = 0,
    ContactDetails = 1,
    Phone = 2,
    Mobile = 3,
    Email = 4,
    PostalAddress = 5,
    StreetAddress = 6,
    Website = 7,
    AccountReference = 8,
    Status = 9,
    Created = 10,
    Updated = 11
}

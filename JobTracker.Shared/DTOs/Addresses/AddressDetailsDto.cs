/*
 * Immutable record holding a postal address as four free-form lines plus city, region, postal code
 * and country fields. The properties are init-only and have no defaults, so any left unset stay
 * null.
 */
namespace JobTracker.Shared.DTOs.Addresses
{
    public sealed record AddressDetailsDto
    {
        public string AttentionTo { get; init; }
        public string AddressLine1 { get; init; }
        public string AddressLine2 { get; init; }
        public string AddressLine3 { get; init; }
        public string AddressLine4 { get; init; }
        public string City { get; init; }
        public string Region { get; init; }
        public string PostalCode { get; init; }
        public string Country { get; init; }
        public string CountryCode { get; init; }
    }
}

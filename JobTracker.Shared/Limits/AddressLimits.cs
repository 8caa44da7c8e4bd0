/*
 * Maximum lengths for address parts, with a formatted address allowed up to 1000.
 */
namespace JobTracker.Shared.Limits;

public static class AddressLimits
{
    public const int AddressLine = 500;
    public const int AddressLocality = 255;
    public const int PostalCode = 50;
    public const int Country = 50;
    public const int FormattedAddress = 1000;
}

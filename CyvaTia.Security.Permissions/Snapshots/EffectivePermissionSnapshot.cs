using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace CyvaTia.Security.Permissions.Snapshots;

/// <summary>A short-lived copy of a user's resolved access.</summary>
/// <remarks>
/// A snapshot identifies the catalogue revision and access revision that produced it.
/// </remarks>
public sealed class EffectivePermissionSnapshot
{
    /// <summary>
    /// Built from the same sorted set as Permissions, so lookups and the listed keys always agree.
    /// </summary>
    private readonly FrozenSet<string> _permissionLookup;

    /// <summary>Initializes a new snapshot.</summary>
    /// <param name="catalogRevision">The permission catalogue revision used when resolving the snapshot.</param>
    /// <param name="accessRevision">The access revision used when resolving the snapshot.</param>
    /// <param name="issuedAtUtc">The coordinated instant at which the snapshot was resolved.</param>
    /// <param name="permissions">The snapshot's access; the inputs are validated, de-duplicated, sorted, and copied.</param>
    /// <exception cref="ArgumentException"><paramref name="catalogRevision" /> is <see langword="null" />, empty, or whitespace.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="permissions" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="accessRevision" /> is negative.</exception>
    /// <exception cref="FormatException">Any supplied permission key has invalid syntax.</exception>
    /// <remarks>
    /// This type does not, by itself, authenticate the caller or verify that the values came from a
    /// trusted authority.
    /// </remarks>
    [JsonConstructor]
    public EffectivePermissionSnapshot(
        string catalogRevision,
        long accessRevision,
        DateTimeOffset issuedAtUtc,
        IReadOnlyList<string> permissions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogRevision);
        ArgumentNullException.ThrowIfNull(permissions);
        // Revisions start at zero; a negative value cannot come from a valid resolution.
        if (accessRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(accessRevision));
        }

        // The ordinal sorted set removes duplicates and fixes the order, so the same inputs give
        // the same Permissions list in any input order.
        var canonicalPermissions = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var permission in permissions)
        {
            // Parse rather than trust raw strings so the snapshot's lookup is built from valid keys.
            canonicalPermissions.Add(PermissionKey.Parse(permission).Value);
        }

        CatalogRevision = catalogRevision;
        AccessRevision = accessRevision;
        // Normalize to UTC at capture so the recorded issuance time is unambiguous to later readers.
        IssuedAtUtc = issuedAtUtc.ToUniversalTime();
        // Wrapped in a new array so callers cannot change the list through a cast or the source
        // collection.
        Permissions = new ReadOnlyCollection<string>(canonicalPermissions.ToArray());
        _permissionLookup = canonicalPermissions.ToFrozenSet(StringComparer.Ordinal);
    }

    /// <summary>Gets the permission catalogue revision that produced this snapshot.</summary>
    public string CatalogRevision { get; }

    /// <summary>Gets the access revision that produced this snapshot. Compare this with the current revision to detect staleness.</summary>
    public long AccessRevision { get; }

    /// <summary>Gets the coordinated instant at which this snapshot was resolved.</summary>
    public DateTimeOffset IssuedAtUtc { get; }

    /// <summary>Gets the stored permission keys sorted by ordinal comparison.</summary>
    public IReadOnlyList<string> Permissions { get; }

    /// <summary>Returns whether the supplied key grants access according to this snapshot.</summary>
    /// <param name="permission">A permission key to test.</param>
    /// <returns><see langword="true" /> when the key is valid and contained in <see cref="Permissions" />.</returns>
    /// <remarks>It deliberately ignores <see cref="IssuedAtUtc" />; callers must separately decide whether, and for how long, the snapshot remains usable.</remarks>
    public bool Can(string permission)
        => PermissionKey.TryParse(permission, out var key) && Can(key);

    /// <summary>Returns whether the supplied key grants access according to this snapshot.</summary>
    /// <param name="permission">The permission key to test.</param>
    /// <returns><see langword="true" /> when the key is contained in <see cref="Permissions" />.</returns>
    /// <remarks>It deliberately ignores <see cref="IssuedAtUtc" />; callers must separately decide whether, and for how long, the snapshot remains usable.</remarks>
    /// <exception cref="ArgumentNullException"><paramref name="permission" /> is <see langword="null" />.</exception>
    public bool Can(PermissionKey permission)
    {
        ArgumentNullException.ThrowIfNull(permission);
        // This is an exact lookup only; stored keys are concrete, so no subtree or wildcard
        // matching applies.
        return _permissionLookup.Contains(permission.Value);
    }
}

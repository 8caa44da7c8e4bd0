namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobMemberDto
{
    public Guid AccountId { get; init; }
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    ///     The membership's own position, when one is recorded. Two accounts can share a display name, and the position
    ///     tells them apart. <c>null</c> when nothing is recorded.
    /// </summary>
    public string? PositionTitle { get; init; }

    /// <summary>
    /// Falls back to the bare display name when the position is null, empty or whitespace, e.g.
    /// "Sam · Lead" versus "Sam".
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(PositionTitle)
        ? DisplayName
        : $"{DisplayName} · {PositionTitle}";

    /// <summary>
    /// Returns the display name only, without the position that Label appends.
    /// </summary>
    public override string ToString() => DisplayName;
}

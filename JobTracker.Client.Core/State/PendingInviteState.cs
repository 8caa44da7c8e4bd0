namespace JobTracker.Client.Core.State;

/// <summary>
/// Holds one startup invitation until signed-in shell navigation can consume it.
/// </summary>
public sealed class PendingInviteState
{
    /// <summary>
    /// Gets whether a usable invitation has been captured.
    /// </summary>
    public bool HasPending => Code.Length > 0 || Reference.Length > 0 && Token.Length > 0;
    
    /// <summary>
    /// Gets a desktop invitation code, or an empty string when no code is pending.
    /// </summary>
    public string Code { get; private set; } = string.Empty;
    
    /// <summary>
    /// Gets the web invitation reference paired with <see cref="Token"/>.
    /// </summary>
    public string Reference { get; private set; } = string.Empty;
    
    /// <summary>
    /// Gets the web invitation token paired with <see cref="Reference"/>.
    /// </summary>
    public string Token { get; private set; } = string.Empty;

    /// <summary>
    /// Stores a manually entered invitation code while clearing any link pair.
    /// </summary>
    public void SetCode(string code)
    {
        // Clearing first keeps the code and the link pair mutually exclusive. Only one kind of
        // invitation is ever pending.
        Clear();
        // The code is trimmed, so a whitespace-only entry becomes empty and HasPending stays
        // false.
        Code = code.Trim();
    }

    /// <summary>
    /// Stores an invitation link pair while clearing any manual code.
    /// </summary>
    public void SetLink(string reference, string token)
    {
        Clear();
        // Both parts are required. If either is empty or whitespace after trimming, HasPending is
        // false even though the other part was stored.
        Reference = reference.Trim();
        Token = token.Trim();
    }

    /// <summary>
    /// Discards the currently pending invitation.
    /// </summary>
    public void Clear()
    {
        Code = string.Empty;
        Reference = string.Empty;
        Token = string.Empty;
    }
}

namespace JobTracker.Client.Avalonia.Services;

/// <summary>The button chosen in a confirmation dialog; None when it was closed without a choice.</summary>
public enum ConfirmationChoice
{
    None,
    Cancel,
    Confirm,
    Additional
}

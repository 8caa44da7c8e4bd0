using System.Threading.Tasks;
using Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>Asks before unsaved edits are thrown away.</summary>
public static class JobDraftConfirmation
{
    /// <summary>True only when the user chooses to discard.</summary>
    public static Task<bool> ShowAsync(Window owner, string message)
        => ConfirmationDialog.ShowAsync(owner, "Unsaved changes", message, "Discard", "Keep editing");
}

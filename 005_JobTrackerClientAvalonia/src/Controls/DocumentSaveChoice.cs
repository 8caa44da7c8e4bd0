namespace JobTracker.Client.Avalonia.Controls;

/// <summary>What the document save button was asked to do after saving.</summary>
public enum DocumentSaveChoice
{
    Save,
    Issue,
    Deliver,
    Email,
    Print,
    Close
}

namespace JobTracker.Client.Avalonia.Controls;

/// <summary>What the document save button was asked to do after saving.</summary>
public enum DocumentSaveChoice
{
    Save,
    Issue,
    Email,
    Print,
    Close,
    /// <summary>The main button while delivery is allowed; it is labelled "Save and email".</summary>
    Deliver = Email
}

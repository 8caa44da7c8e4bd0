namespace JobTracker.Shared.Enums.Quotes;

/// <summary>The four transitions a renderer-loaded quote can authorise. Revision, Delete, and 
/// sending are deliberately absent: their authority, document anchors or durable email delivery
/// are not part of the quote state machine.</summary>
public enum QuoteAction { Issue, Accept, Revise, Decline }

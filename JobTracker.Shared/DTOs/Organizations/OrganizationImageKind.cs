namespace JobTracker.Shared.DTOs.Organizations;

/// <summary>A selected brand asset. DocumentLogo remains invisible to staff who lack that authority.</summary>
public enum OrganizationImageKind { Identity, DocumentLogo }

using System;

namespace JobTracker.Client.Core.Models.Organizations;

/// <summary>Image bytes and crop metadata for an organisation image upload.</summary>
public sealed record OrganizationImageUpload(
    byte[] Bytes, string MediaType, double FocalX, double FocalY, double CropZoom);

/// <summary>Outcome of an organisation image upload request.</summary>
public sealed record OrganizationImageClientResult(bool Success, string? Message, string? Version = null);

/// <summary>Outcome of downloading an organisation image.</summary>
public sealed record OrganizationImageDownloadResult(bool Success, byte[]? Bytes, string Message = "");

namespace JobTracker.Client.Core.Services.Images;

/// <summary>Client-to-server source image message.</summary>
/// <param name="Bytes">Original image bytes submitted by the operator.</param>
/// <param name="MediaType">Image media type declared by the client.</param>
/// <param name="FocalX">Focal X coordinate.</param>
/// <param name="FocalY">Focal Y coordinate.</param>
/// <param name="CropZoom">Crop zoom.</param>
internal sealed record ImageUploadData(byte[] Bytes, string MediaType, double FocalX, double FocalY, double CropZoom);

/// <summary>Mutation result returned by the JobTracker server transport.</summary>
/// <param name="Success">Whether the server completed the image mutation.</param>
/// <param name="Message">Human-readable server result or failure message.</param>
/// <param name="Version">Asset version after the mutation, when one was created.</param>
internal sealed record ImageOperationTransportResult(bool Success, string Message, string? Version = null);

/// <summary>Media download result returned by the JobTracker server transport.</summary>
/// <param name="Success">Whether the requested image bytes were retrieved.</param>
/// <param name="Bytes">Retrieved image bytes when <paramref name="Success"/> is true.</param>
/// <param name="Message">Human-readable server result or failure message.</param>
internal sealed record ImageDownloadTransportResult(bool Success, byte[]? Bytes, string Message = "");

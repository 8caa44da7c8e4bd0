/*
 * Wraps an authenticated binary transport in image download, upload and reset calls that return
 * image-specific results with messages for the user. A download skips the network when no version
 * is known and treats an empty body as invalid. An upload is size-checked before anything is sent.
 * Upload and reset share one private path: uploads send their crop metadata as headers, and both
 * read back a JSON reply that carries the new image version.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using JobTracker.Client.Core.Services.Networking;

namespace JobTracker.Client.Core.Services.Images;

internal sealed class AuthenticatedImageClient {
	/// <summary>
	/// Web defaults match JSON property names without regard to case, so a reply key of version
	/// fills ImageVersionState.Version.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	private readonly AuthenticatedBinaryClient files;

	public AuthenticatedImageClient(AuthenticatedBinaryClient files) { this.files = files; }

	public async Task<ImageDownloadTransportResult> DownloadAsync(string route, string? version, string subjectName, CancellationToken cancellationToken) {
		if (string.IsNullOrWhiteSpace(version)) return new(false, null, "No " + subjectName + " is available.");
		// Image bodies are capped at 20 MB (20,971,520 bytes); the three nulls mean no request
		// body, no media type and no extra headers.
		BinaryTransferResult transfer = await files.SendAsync(HttpMethod.Get, route, subjectName, 20 * 1024 * 1024, null, null, null, cancellationToken).ConfigureAwait(false);
		return transfer.Success && transfer.Bytes is { Length: > 0 }
			? new(true, transfer.Bytes, string.Empty)
			: new(false, null, transfer.Success ? "The server returned an invalid " + subjectName + "." : transfer.Message);
	}

	public Task<ImageOperationTransportResult> UploadAsync(string route, ImageUploadData upload, string subjectName, string successMessage, CancellationToken cancellationToken) {
		ArgumentNullException.ThrowIfNull(upload);
		// Empty files and files over 12,582,912 bytes get the same message, and a completed task
		// is returned without calling the server.
		if (upload.Bytes.Length > 12 * 1024 * 1024 || upload.Bytes.Length == 0)
			return Task.FromResult(new ImageOperationTransportResult(false, "Choose an image smaller than 12 MB.", null));
		return OperationAsync(route, HttpMethod.Post, upload, subjectName, successMessage, cancellationToken);
	}

	public Task<ImageOperationTransportResult> ResetAsync(string route, string subjectName, string successMessage, CancellationToken cancellationToken) =>
		OperationAsync(route, HttpMethod.Delete, null, subjectName, successMessage, cancellationToken);

	private async Task<ImageOperationTransportResult> OperationAsync(string route, HttpMethod method, ImageUploadData? upload, string subject, string success, CancellationToken ct) {
		// Only uploads get headers. Invariant culture with at most four decimals keeps a dot
		// separator in every locale, so 0.123456 is sent as 0.1235 and 0.5 as 0.5.
		Dictionary<string, string>? headers = upload is null ? null : new() {
			["X-Image-Focal-X"] = upload.FocalX.ToString("0.####", CultureInfo.InvariantCulture),
			["X-Image-Focal-Y"] = upload.FocalY.ToString("0.####", CultureInfo.InvariantCulture),
			["X-Image-Crop-Zoom"] = upload.CropZoom.ToString("0.####", CultureInfo.InvariantCulture)
		};
		BinaryTransferResult response = await files.SendAsync(method, route, subject, 64 * 1024, upload?.Bytes, upload?.MediaType, headers, ct).ConfigureAwait(false);
		if (!response.Success) return new(false, response.Message, null);
		// A body that is not valid JSON, or that is the literal null, falls through to the
		// invalid-response failure below.
		try { if (JsonSerializer.Deserialize<ImageVersionState>(response.Bytes, Json) is { } state) return new(true, success, state.Version); }
		catch (JsonException) { }
		return new(false, "The server returned an invalid " + subject + " response.", null);
	}

	private sealed record ImageVersionState(string Version);
}

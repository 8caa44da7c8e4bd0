/*
 * Holds the pages of a printable document and draws each one onto a Skia canvas, either for a PNG
 * preview or as a PDF page. An index with an encoded image in SpreadsheetPages is drawn from that
 * image, with a footer taken from the matching PrintPage. Otherwise the PrintPage control is laid
 * out and its Avalonia rendering is recorded into a Skia picture. Pages therefore needs an entry
 * for every index used, and the PDF has exactly Pages.Count pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Skia.Helpers;
using Avalonia.Media.TextFormatting;
using SkiaSharp;

namespace JobTracker.Client.Avalonia.Models.Printing;

/// <summary>Ordered Avalonia pages to render during preview and to export as PDF.</summary>
public sealed class PrintDocument : IDisposable
{
	public PrintDocument(float width, float height)
	{
		Width = width;
		Height = height;
		Title = "Job cards";
		Pages = new();
		SpreadsheetPages = new();
	}

	public float Width { get; }
	public float Height { get; }
	public string Title { get; init; }
	public List<PrintPage> Pages { get; }
	public Bitmap Logo { get; set; }
	public Dictionary<int, byte[]> SpreadsheetPages { get; }

	public async Task DrawPageAsync(SKCanvas canvas, int index, float scale = 1)
	{
		if (SpreadsheetPages.TryGetValue(index, out byte[] encoded))
		{
			using var image = SKImage.FromEncodedData(encoded);
			// DrawText places the baseline at Height - 20, while PrintPage.Render places the
			// footer's top at heightPx - 27, so both footers sit near the same line.
			using var footerPaint = new SKPaint { Color = SKColors.DimGray, TextSize = 8, IsAntialias = true };
			canvas.Clear(SKColors.White);
			canvas.Save();
			// Clear runs before scaling so it covers the whole surface, and the drawing then uses
			// page units.
			canvas.Scale(scale);
			canvas.DrawImage(image, new SKRect(0, 0, Width, Height));
			var rendered = Pages[index];
			canvas.DrawText($"{rendered.DocumentKind} {rendered.DocumentNumber}     |     Page {rendered.Number} of {rendered.Total}", 36, Height - 20, footerPaint);
			canvas.Restore();
			return;
		}

		// Measure and Arrange give the detached page control its size before rendering.
		Pages[index].Measure(new Size(Width, Height));
		Pages[index].Arrange(new Rect(0, 0, Width, Height));
		using var recorder = new SKPictureRecorder();
		// At 96 DPI, one Avalonia unit maps to one canvas unit.
		await DrawingContextHelper.RenderAsync(recorder.BeginRecording(new SKRect(0, 0, Width, Height)), Pages[index], new Rect(0, 0, Width, Height), new Vector(96, 96));
		using var picture = recorder.EndRecording();
		canvas.Clear(SKColors.White);
		canvas.Save();
		canvas.Scale(scale);
		canvas.DrawPicture(picture);
		canvas.Restore();
	}

	public async Task<byte[]> PreviewPngAsync(int index, float scale = 3)
	{
		// Ceiling avoids cropping fractional sizes: a width of 595.5 at scale 3 gives 1787 pixels.
		using var surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(Width * scale), (int)Math.Ceiling(Height * scale)));
		await DrawPageAsync(surface.Canvas, index, scale);
		using var image = surface.Snapshot();
		using var data = image.Encode(SKEncodedImageFormat.Png, 100);
		return data.ToArray();
	}

	public async Task WritePdfAsync(Stream output)
	{
		using var pdf = SKDocument.CreatePdf(output, new SKDocumentPdfMetadata { Title = Title, Creator = "JobTracker" });
		for (int index = 0; index < Pages.Count; index++)
		{
			var canvas = pdf.BeginPage(Width, Height);
			// The scale stays 1 here, so page units map directly onto the PDF page size.
			await DrawPageAsync(canvas, index);
			pdf.EndPage();
		}
		pdf.Close();
	}

	public void Dispose()
	{
		// Only Logo is disposed; the page lists are just emptied.
		Logo?.Dispose();
		Pages.Clear();
		SpreadsheetPages.Clear();
	}
}

/// <summary>
/// A control that paints its own recorded drawing commands, followed by a page footer.
/// </summary>
public sealed class PrintPage : Control
{
	/// <summary>
	/// These are replayed in order on every Render, between the white background and the footer.
	/// </summary>
	private readonly IReadOnlyList<Action<DrawingContext>> drawings;
	private readonly float widthPx;
	private readonly float heightPx;

	public PrintPage(IReadOnlyList<Action<DrawingContext>> drawings, string documentNumber, int number, int total, float width, float height)
	{
		this.drawings = drawings;
		widthPx = width;
		heightPx = height;
		DocumentNumber = documentNumber;
		DocumentKind = "Job";
		Number = number;
		Total = total;
	}

	public string DocumentNumber { get; }
	public string DocumentKind { get; init; }
	public int Number { get; set; }
	public int Total { get; set; }

	public override void Render(DrawingContext context)
	{
		context.FillRectangle(Brushes.White, new Rect(0, 0, widthPx, heightPx));
		foreach (var draw in drawings) draw(context);
		new TextLayout(
				$"{DocumentKind} {DocumentNumber}     |     Page {Number} of {Total}",
				Typeface.Default, 8, Brushes.DimGray)
			.Draw(context, new Point(36, heightPx - 27));
	}
}

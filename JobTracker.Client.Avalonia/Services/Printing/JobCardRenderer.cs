/*
 * Lays out one or more job cards as printable pages for a PrintDocument, with each card starting
 * on its own first page. Nothing is drawn during layout. Each visual element is queued as a
 * deferred DrawingContext action on the open page, and the actions run later when the document is
 * rendered. A vertical cursor moves down the page as content is added. Ensure starts a
 * continuation page whenever the next piece would pass the bottom limit. When a card is finished,
 * its pages are copied into the document with their page number and the card's total page count.
 */
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Shared.DTOs.Jobs;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;

namespace JobTracker.Client.Avalonia.Services.Printing;

public sealed class JobCardRenderer : IDisposable
{
    /// <summary>
    /// Left and right margin in points, applied on both sides when computing Width.
    /// </summary>
    private const float Margin = 29f;
    private readonly PrintDocument _document;
    /// <summary>
    /// Drawing actions for the page currently being filled. It is null between pages, and Add
    /// throws while it is null.
    /// </summary>
    private List<Action<DrawingContext>>? _drawings;
    /// <summary>
    /// Vertical cursor in points from the top of the current page. Every layout step reads it and
    /// then advances it.
    /// </summary>
    private float _y;
    private float Right => _document.Width - Margin;
    private float Width => _document.Width - Margin * 2;
    /// <summary>
    /// Lowest y that content may reach: 45 points above the paper edge, so 747 on Letter.
    /// </summary>
    private float Bottom => _document.Height - 45f;

    /// <summary>
    /// Completed pages of the card being laid out. They are cleared when each card starts and after
    /// they are copied into the document.
    /// </summary>
    private readonly List<IReadOnlyList<Action<DrawingContext>>> _pages = [];
    private JobCardDto _card = new();

    /// <summary>
    /// Letter is 612 by 792 points. Every other paper value gets the 595.28 by 841.89 size.
    /// </summary>
    private JobCardRenderer(JobCardPaper paper) => _document =
        paper == JobCardPaper.Letter ? new(612, 792) : new(595.28f, 841.89f);

    public static PrintDocument Create(
        IReadOnlyList<JobCardDto> cards,
        byte[]? logo,
        JobCardPaper paper)
    {
        // Accepts between 1 and 25 cards; any other count throws before anything is allocated.
        if (cards.Count is < 1 or > 25)
            throw new ArgumentOutOfRangeException(nameof(cards), "Select between 1 and 25 jobs.");

        var renderer = new JobCardRenderer(paper);
        try
        {
            // A null or empty logo leaves the document without a logo, and Branding then uses the
            // full text column only.
            if (logo is { Length: > 0 })
                using (var stream = new MemoryStream(logo))
                    renderer._document.Logo = new Bitmap(stream);
            foreach (var card in cards)
                renderer.AddCard(card);
            return renderer._document;
        }
        catch
        {
            // The half-built document is disposed only on failure, because on success it is handed
            // to the caller.
            renderer._document.Dispose();
            throw;
        }
        finally
        {
            // Disposal only clears the renderer's page lists; the returned document stays alive.
            renderer.Dispose();
        }
    }

    private void AddCard(JobCardDto card)
    {
        _card = card;
        _pages.Clear();
        NewPage(first: true);
        Branding();
        var details = card.Job.Details;
        // On-site jobs show the appointment date and time labelled "Mobile". All other jobs show
        // the due date and time labelled "Workshop".
        var appointment = details.WorkSetting == Shared.Enums.Jobs.JobWorkSetting.OnSite;
        var scheduleText = JobTracker.Client.Core.Services.Jobs.JobDateTimeText.Schedule(
            appointment ? details.AppointmentDate : details.DueDate,
            appointment ? details.AppointmentTime : details.DueTime);
        var scheduleWidth = Width * .6f;
        var schedule = Layout(scheduleText, 18, FontWeight.Bold, scheduleWidth - 10f);
        var workSetting = Layout(appointment ? "Mobile" : "Workshop", 11, FontWeight.SemiBold, Width - scheduleWidth);
        var headerHeight = (float)Math.Max(schedule.Height, workSetting.Height);
        // Both header pieces are centred vertically in the taller one's height. For example, with
        // heights 25 and 15, the shorter one is drawn 5 points lower.
        Draw(schedule, Margin, _y + (headerHeight - (float)schedule.Height) / 2f);
        Draw(workSetting, Margin + scheduleWidth, _y + (headerHeight - (float)workSetting.Height) / 2f);
        _y += headerHeight + 5;
        if (!string.IsNullOrWhiteSpace(card.Job.AssignedToName))
            Paragraph("Assigned to: " + card.Job.AssignedToName);
        _y += 10;
        var contact = details.Contact;
        var customerLines = new List<string>();
        // The customer name is listed separately only when it is present and differs from the
        // contact name; otherwise the contact name stands alone.
        if (!string.IsNullOrWhiteSpace(card.CustomerName) && card.CustomerName != contact.Name)
        {
            customerLines.Add(card.CustomerName);
            customerLines.Add("Contact: " + contact.Name);
        }
        else
        {
            customerLines.Add(contact.Name);
        }
        if (!string.IsNullOrWhiteSpace(details.CustomerReference))
            customerLines.Add("Customer reference: " + details.CustomerReference);
        if (!string.IsNullOrWhiteSpace(contact.Phone))
            customerLines.Add("Phone: " + contact.Phone);
        if (!string.IsNullOrWhiteSpace(contact.Email))
            customerLines.Add("Email: " + contact.Email);
        CustomerAndLocation(string.Join('\n', customerLines), details.ServiceAddress, contact.Address);
        SectionHeading("Job details");
        Paragraph(details.Title, 15, FontWeight.SemiBold);
        _y += 5;
        Paragraph(details.Description);
        _y += 12;
        if (!string.IsNullOrWhiteSpace(details.Notes))
            Section("Notes", details.Notes);
        if (details.Items.Count > 0)
        {
            SectionHeading("Items");
            foreach (var item in details.Items)
            {
                // Item names wrap 18 points narrower than the page to leave room for the checkbox.
                var layout = Layout(item.Name, 10.5, FontWeight.Normal, Width - 18f);
                var first = true;
                foreach (var linePiece in layout.TextLines)
                {
                    // Space is checked per wrapped line, so a long item can continue on the next
                    // page. The box position is taken after that check, so it lands on the page
                    // where the line is drawn.
                    Ensure((float)linePiece.Height + 4);
                    var box = new Rect(Margin, _y + 3, 8, 8);
                    // Only the first wrapped line of an item gets a checkbox.
                    if (first)
                        Add(context => context.DrawRectangle(null, new Pen(Brushes.Gray, 0.7), box));
                    DrawLine(linePiece, Margin + 18, _y);
                    _y += (float)linePiece.Height;
                    first = false;
                }
                _y += 3;
            }
            _y += 10;
        }
        if (!string.IsNullOrWhiteSpace(card.Job.SourceNotes))
            Section("Original quick job", card.Job.SourceNotes);
        WorkCompleted();
        // Closes the card's last page before counting pages, so the total page count includes it.
        FinishPage();
        for (var i = 0; i < _pages.Count; i++)
            _document.Pages.Add(new(_pages[i], card.Job.JobReference, i + 1,
                _pages.Count, _document.Width, _document.Height));
        _pages.Clear();
    }

    private void Branding()
    {
        var top = _y;
        var columnWidth = Width * .6f;
        var textWidth = columnWidth - 12f;
        var logoHeight = 0f;
        if (_document.Logo is { } bitmap)
        {
            // The logo is scaled to fit both the right-hand 40% column and 66 points of height,
            // whichever is tighter. On Letter, the column is 221.6 points wide, so a 400 by 200
            // logo gets scale 0.33 and is drawn 132 by 66.
            var scale = Math.Min((Width - columnWidth) / bitmap.Size.Width, 66 / bitmap.Size.Height);
            var logoWidth = bitmap.Size.Width * scale;
            Rect bounds = new(Right - logoWidth, top, logoWidth, bitmap.Size.Height * scale);
            Add(context => context.DrawImage(bitmap, bounds));
            logoHeight = (float)bounds.Height;
        }
        void Company(string? text, double size, FontWeight weight)
        {
            // Blank company fields are skipped and take no space.
            if (string.IsNullOrWhiteSpace(text)) return;
            var layout = Layout(text, size, weight, textWidth);
            Draw(layout, Margin, _y);
            _y += (float)layout.Height + 3;
        }

        Company(_card.CompanyName, 14, FontWeight.Bold);
        Company(
            string.Join("   ", new[] { _card.CompanyPhone, _card.CompanyMobile, _card.CompanyEmail }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct()),
            9,
            FontWeight.Normal);
        Company(_card.CompanyAddress, 9, FontWeight.Normal);
        Company(_card.CompanyWebsite, 9, FontWeight.Normal);
        // The cursor continues below whichever is lower, the text or the logo, plus 10 points.
        _y = Math.Max(_y, top + logoHeight) + 10;
    }

    private void CustomerAndLocation(string customer, string jobAddress, string postalAddress)
    {
        // Two equal columns with a 24-point gap between them.
        var width = (Width - 24) / 2;
        double Measure(
            IEnumerable<(string Label, string Value)> fields)
        {
            return fields.Sum(field =>
                Layout(field.Label, 10, FontWeight.SemiBold, width).Height
                + 5
                + Layout(field.Value, 10.5, FontWeight.Normal, width).Height
                + 10);
        }

        void Column(IEnumerable<(string Label, string Value)> fields, float x)
        {
            // Columns draw from a local y and never move the shared cursor. The caller advances it
            // once by the taller column.
            var y = _y;
            foreach (var (label, value) in fields)
            {
                var labelLayout = Layout(label, 10, FontWeight.SemiBold, width);
                Draw(labelLayout, x, y);
                y += (float)labelLayout.Height + 5;
                var valueLayout = Layout(value, 10.5, FontWeight.Normal, width);
                Draw(valueLayout, x, y);
                y += (float)valueLayout.Height + 10;
            }
        }

        (string Label, string Value)[] customerFields = [("Customer", customer)];
        var addressFields = new (string Label, string Value)[] { ("Job address", jobAddress), ("Postal address", postalAddress) }
            .Where(field => !string.IsNullOrWhiteSpace(field.Value))
            .Select(field => (field.Label, field.Value))
            .ToArray();
        var customerHeight = Measure(customerFields);
        var addressHeight = Measure(addressFields);
        // Columns are drawn without page-break checks, so they are used only when the taller one
        // fits with 40 points to spare. Otherwise every field becomes a full-width section that
        // can split across pages.
        if (Math.Max(customerHeight, addressHeight) > Bottom - _y - 40f)
        {
            Section("Customer", customer);
            foreach (var (label, value) in addressFields)
                Section(label, value);
            return;
        }
        Column(customerFields, Margin);
        Column(addressFields, Margin + width + 24);
        _y += (float)Math.Max(customerHeight, addressHeight) + 12;
    }

    private void WorkCompleted()
    {
        // Reserves 145 points so that the heading, at least one writing line and the signature
        // line stay on one page.
        Ensure(145);
        SectionHeading("Work completed");
        var lineStart = Bottom - 31;
        // Writing lines fill the space every 20 points down to 31 points above Bottom. The
        // signature line then sits at Bottom minus 17, so it appears at the foot of the page
        // however much space is left.
        while (_y + 20 <= lineStart)
        {
            _y += 20;
            Rule(.45);
        }
        _y = Bottom - 17;
        var signature = Layout(
            "Completed by: ________________________     Date: __________________",
            10, FontWeight.Normal, Width);
        Draw(signature, Margin, _y);
    }

    private void Section(string heading, string text)
    {
        SectionHeading(heading);
        Paragraph(text);
        _y += 12;
    }

    private void SectionHeading(string text)
    {
        // Requires 48 points rather than just the band's 20, so a heading is not left at a page
        // foot with no text under it.
        Ensure(48);
        var band = new Rect(Margin, _y, Width, 20);
        Add(context => context.FillRectangle(
            new SolidColorBrush(Color.FromRgb(234, 237, 239)), band));
        var layout = Layout(text, 9.5, FontWeight.SemiBold, Width - 16);
        Draw(layout, Margin + 8, _y + (float)(band.Height - layout.Height) / 2);
        _y += 25;
    }

    private void Paragraph(string? text, double size = 10.5, FontWeight weight = default)
    {
        // Null or empty text adds nothing, not even spacing.
        if (string.IsNullOrEmpty(text)) return;
        // The default weight argument is read as Normal.
        var layout = Layout(text, size, weight == default ? FontWeight.Normal : weight, Width);
        foreach (var linePiece in layout.TextLines)
        {
            // Each wrapped line is placed separately so a paragraph can break across pages between
            // lines.
            Ensure((float)linePiece.Height);
            DrawLine(linePiece, Margin, _y);
            _y += (float)linePiece.Height;
        }
    }

    private static TextLayout Layout(
        string text, double size, FontWeight weight, double width) => new(
            text.ReplaceLineEndings("\n"),
            new Typeface(FontFamily.Default, weight: weight),
            size, Brushes.Black, TextAlignment.Left, TextWrapping.Wrap,
            null, null, FlowDirection.LeftToRight, width,
            maxHeight: double.PositiveInfinity, lineHeight: size * 1.4);

    private void Ensure(float height)
    {
        if (_y + height > Bottom)
            NewPage(first: false);
    }

    private void NewPage(bool first)
    {
        // Any open page is closed first, so calling NewPage mid-card keeps the earlier page in
        // order.
        FinishPage();
        _drawings = [];
        _y = 36;
        // The first page shows "JOB CARD" with the job reference right-aligned. Continuation pages
        // show a smaller "JOB <reference> - CONTINUED" title followed by a rule.
        var heading = Layout(first ? "JOB CARD" : "JOB " + _card.Job.JobReference + " - CONTINUED", first ? 21 : 14, FontWeight.Bold, Width);
        var headerHeight = (float)heading.Height;
        if (first)
        {
            var reference = Layout(_card.Job.JobReference, 17, FontWeight.Bold, Width * .45);
            // The first page header is at least 32 points tall, however small its text lays out.
            headerHeight = Math.Max(32, Math.Max(headerHeight, (float)reference.Height));
            Draw(reference, Right - (float)reference.Width,
                _y + (headerHeight - (float)reference.Height) / 2);
        }
        Draw(heading, Margin, _y + (headerHeight - (float)heading.Height) / 2);
        _y += headerHeight + 3;
        if (!first)
        {
            Rule();
            _y += 10;
        }
    }

    private void Draw(TextLayout layout, float x, float y) =>
        Add(context => layout.Draw(context, new Point(x, y)));

    private void DrawLine(TextLine line, float x, float y) =>
        Add(context => line.Draw(context, new Point(x, y)));

    private void Add(Action<DrawingContext> draw)
    {
        (_drawings ?? throw new InvalidOperationException("No page is open.")).Add(draw);
    }

    private void Rule(double thickness = .7)
    {
        // The cursor is copied because the lambda runs later. Reading the field at draw time would
        // give the last cursor position instead of this one.
        var y = _y;
        Add(context => context.DrawLine(new Pen(Brushes.LightGray, thickness),
            new Point(Margin, y), new Point(Right, y)));
    }

    private void FinishPage()
    {
        // Without an open page this does nothing, so a repeated call does not add an empty page.
        if (_drawings is null)
            return;
        _pages.Add(_drawings);
        _drawings = null;
    }

    public void Dispose() => _pages.Clear();
}

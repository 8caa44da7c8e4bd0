/*
 * Drives the quote and invoice editors through their shared SalesDocumentEditorViewModel base
 * against in-memory fakes of the client services, so pricing, validation, dirty tracking, cancel
 * and customer linking are checked without a network. Each test builds an editor with
 * NewQuoteAsync or NewInvoiceAsync, which wire up the fakes and run InitializeAsync. It then fills
 * the editor with Fill and compares figures through Figures. The fakes are instance fields and
 * xUnit creates a new class instance per test, so each test sees only its own recorded requests.
 * The save fakes price what was sent with QuoteCalculation, so a saved editor's totals come from
 * the same calculation it showed.
 */
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Quotes;
using static Core.Tests.Server;

namespace Core.Tests;

/// <summary>The shared quote/invoice editor, driven through its real subclasses.</summary>
public sealed class SalesDocumentEditorTests
{
    /// <summary>
    /// Permission names passed to Session for both editors: view on customers, view, create and
    /// edit on quotes and invoices, and issue on invoices.
    /// </summary>
    private static readonly string[] Rights =
        ["customers.view", "quotes.view", "quotes.create", "quotes.edit", "invoices.view", "invoices.create", "invoices.edit", "invoices.issue"];

    /// <summary>
    /// The settings answer is NZD with 15% tax charged, which is why the expected figures below add
    /// 15% and the sent quote carries NZD and 15.
    /// </summary>
    private readonly Fake<IInventoryClientService> _inventory = Fake<IInventoryClientService>.Create()
        .On<GetInventorySettingsRequest, InventorySettingsDto>(nameof(IInventoryClientService.GetSettingsAsync),
            _ => Ok(new InventorySettingsDto { CurrencyCode = "NZD", Tax = new() { ChargeTax = true, Label = "GST", Rate = 15m } }));
    private readonly Fake<ICustomersClientService> _customers = Fake<ICustomersClientService>.Create();
    /// <summary>
    /// Answers a quote save by echoing the ids and details, setting the revision to
    /// ExpectedRevision + 1 and pricing the details with QuoteCalculation; a first save sent at
    /// revision 0 comes back at revision 1.
    /// </summary>
    private readonly Fake<IQuotesClientService> _quotes = Fake<IQuotesClientService>.Create()
        .On<SaveQuoteAction, QuoteDto>(nameof(IQuotesClientService.SaveAsync), request =>
        {
            // Totals are recomputed from the sent details rather than copied from the editor, so a
            // test that compares them checks the editor against the shared calculation.
            QuoteCalculation.TryCalculate(request.Details, out var totals, out _);
            return Ok(new QuoteDto
            {
                QuoteId = request.QuoteId, OrganizationId = request.OrganizationId, Revision = request.ExpectedRevision + 1,
                Status = QuoteStatus.Draft, Details = request.Details, Totals = totals
            });
        });
    /// <summary>
    /// Same pattern for invoices, except that the revision returned is always 1 and the sent due
    /// date is echoed back.
    /// </summary>
    private readonly Fake<IInvoicesClientService> _invoices = Fake<IInvoicesClientService>.Create()
        .On<SaveInvoiceAction, InvoiceDto>(nameof(IInvoicesClientService.SaveAsync), request =>
        {
            QuoteCalculation.TryCalculate(request.Details, out var totals, out _);
            return Ok(new InvoiceDto
            {
                InvoiceId = request.InvoiceId, OrganizationId = request.OrganizationId, Revision = 1,
                Status = InvoiceStatus.Draft, Details = request.Details, Totals = totals, DueDate = request.DueDate
            });
        });

    /// <summary>
    /// Builds a quote editor on the fakes with a callback that does nothing as its last argument,
    /// and runs InitializeAsync before handing it back so each test starts after the editor's own
    /// start-up.
    /// </summary>
    private async Task<QuoteEditorViewModel> NewQuoteAsync()
    {
        var editor = new QuoteEditorViewModel(_quotes.Service, _inventory.Service, _customers.Service, await Session(Rights), () => Task.CompletedTask);
        await editor.InitializeAsync();
        return editor;
    }

    private async Task<InvoiceEditorViewModel> NewInvoiceAsync()
    {
        // The invoice editor takes a new ConnectionAccessState where the quote editor takes a
        // callback.
        var editor = new InvoiceEditorViewModel(_invoices.Service, _inventory.Service, _customers.Service, await Session(Rights), new ConnectionAccessState());
        await editor.InitializeAsync();
        return editor;
    }

    /// <summary>
    /// Sets a title and recipient, then adds one custom line per tuple and fills it as the last
    /// entry in Lines, so lines keep the order in which they were passed.
    /// </summary>
    private static void Fill(SalesDocumentEditorViewModel editor, params (string Description, decimal Quantity, decimal Price)[] lines)
    {
        editor.Title = "Fence repair";
        editor.RecipientName = "Ann Smith";
        foreach (var (description, quantity, price) in lines)
        {
            editor.AddCustomLineCommand.Execute(null);
            var line = editor.Lines[^1];
            (line.Description, line.Quantity, line.UnitPrice) = (description, quantity, price);
        }
    }

    /// <summary>
    /// Flattens the totals into one tuple so a single Assert.Equal compares subtotal, discount,
    /// net, tax and total in that order.
    /// </summary>
    private static (decimal, decimal, decimal, decimal, decimal) Figures(QuoteTotalsDto totals)
        => (totals.Subtotal, totals.Discount, totals.Net, totals.Tax, totals.Total);

    [Fact]
    public async Task Quote_lines_and_overall_discount_price_as_QuoteCalculation_and_save_what_was_priced()
    {
        var editor = await NewQuoteAsync();
        Fill(editor, ("Posts", 4m, 25m), ("Labour", 2m, 50m));
        editor.OverallDiscount.Text = "10%";

        // The editor's own details run through QuoteCalculation must give the figures the editor
        // shows. Worked: 4×25 + 2×50 = 200, 10% off is 20, net 180, 15% tax 27, total 207.
        Assert.True(QuoteCalculation.TryCalculate(editor.BuildDetails(), out var expected, out _));
        Assert.Equal(Figures(expected), Figures(editor.Totals));
        Assert.Equal((200m, 20m, 180m, 27m, 207m), Figures(editor.Totals));
        // Each line shows its amount before the overall discount.
        Assert.Equal([100m, 100m], editor.Lines.Select(line => line.Total));
        Assert.Equal(string.Empty, editor.TotalsMessage);

        // A removed line leaves the totals at once.
        editor.RemoveLineCommand.Execute(editor.Lines[1]);
        // With only Posts left: subtotal 100, 10% off 10, net 90, tax 13.5, total 103.5.
        Assert.Equal((100m, 10m, 90m, 13.5m, 103.5m), Figures(editor.Totals));

        Assert.True(editor.CanSave);
        Assert.NotNull(await editor.SaveQuoteAsync(false));
        // Exactly one SaveAsync request reached the fake. A new quote goes out with
        // ExpectedRevision 0 and with the currency and tax rate from the fake settings.
        var sent = Assert.Single(_quotes.Requests<SaveQuoteAction>(nameof(IQuotesClientService.SaveAsync)));
        Assert.Equal((editor.QuoteId, 0L, "NZD", 15m), (sent.QuoteId, sent.ExpectedRevision, sent.Details.CurrencyCode, sent.Details.TaxRate));
        // The text "10%" is sent as a percentage discount of 10, not as a fixed amount.
        Assert.Equal(new QuoteDiscountDto { Kind = DiscountKind.Percentage, Value = 10m }, sent.Details.Discount);
        Assert.Equal("Quote saved.", editor.SuccessMessage);
        // After the save the editor leaves edit mode, is clean, and FinalAmount is the saved total
        // of 103.5.
        Assert.True(editor.IsSaved);
        Assert.False(editor.IsEditing);
        Assert.False(editor.IsDirty);
        Assert.Equal(103.5m, editor.FinalAmount);
    }

    [Fact]
    public async Task An_invalid_discount_or_one_above_its_line_blocks_the_save_with_its_message()
    {
        var editor = await NewInvoiceAsync();
        Fill(editor, ("Call-out", 1m, 100m));

        // Text with no symbol is read as a percentage, so 150 is outside 0–100. The field turns
        // invalid, the total drops to zero and the range message is shown.
        editor.OverallDiscount.Text = "150";
        Assert.True(editor.OverallDiscount.IsInvalid);
        Assert.Equal("Enter a percentage from 0 to 100.", editor.TotalsMessage);
        Assert.Equal(0m, editor.Totals.Total);
        // The save is refused in the editor, and the same message moves to ErrorMessage.
        Assert.False(await editor.SaveAsync());
        Assert.Equal("Enter a percentage from 0 to 100.", editor.ErrorMessage);

        editor.OverallDiscount.Text = "";
        // A leading $ makes a fixed amount, which is valid text. It fails only against the line's
        // value of 100, and the message names the line by its 1-based position.
        editor.Lines[0].Discount.Text = "$150";
        Assert.False(editor.Lines[0].Discount.IsInvalid);
        Assert.Equal("The discount on line 1 cannot exceed that line’s value.", editor.TotalsMessage);
        Assert.False(await editor.SaveAsync());
        Assert.Equal("The discount on line 1 cannot exceed that line’s value.", editor.ErrorMessage);
        // Neither refused save reached the invoice service.
        Assert.Empty(_invoices.Calls);

        editor.Lines[0].Discount.Text = "$20";
        // The line discount lowers the line itself: 100 − 20 gives an 80 subtotal, no overall
        // discount, 12 tax and a 92 total.
        Assert.Equal((80m, 0m, 80m, 12m, 92m), Figures(editor.Totals));
        Assert.True(await editor.SaveAsync());
        var sent = Assert.Single(_invoices.Requests<SaveInvoiceAction>(nameof(IInvoicesClientService.SaveAsync)));
        Assert.Equal((DiscountKind.FixedAmount, 20m), (sent.Details.Lines[0].Discount.Kind, sent.Details.Lines[0].Discount.Value));
        Assert.Equal("Invoice saved.", editor.SuccessMessage);
        // Before issue the amount owing is the calculated total.
        Assert.Equal(92m, editor.FinalAmount);
    }

    [Fact]
    public async Task A_saved_quote_is_dirty_only_while_its_content_differs_and_cancel_restores_it()
    {
        var editor = await NewQuoteAsync();
        Fill(editor, ("Posts", 4m, 25m));
        await editor.SaveQuoteAsync(false);
        // Straight after saving there are no changes, so there is nothing to save.
        Assert.False(editor.CanSave);

        editor.BeginEditCommand.Execute(null);
        Assert.True(editor.IsEditing);
        Assert.False(editor.IsDirty);
        // Reading the pricing again is not an edit.
        await editor.RefreshPricingAsync();
        Assert.False(editor.IsDirty);

        // Two edits at once; quantity 5 × 25 gives the 125 subtotal.
        editor.Title = "Gate repair";
        editor.Lines[0].Quantity = 5m;
        Assert.True(editor.IsDirty);
        Assert.True(editor.CanSave);
        Assert.Equal(125m, editor.Totals.Subtotal);
        // Dirty is judged by content against the saved copy. Undoing only the title keeps it
        // dirty, and undoing the quantity as well makes it clean again.
        editor.Title = "Fence repair";
        Assert.True(editor.IsDirty);
        editor.Lines[0].Quantity = 4m;
        Assert.False(editor.IsDirty);

        editor.OverallDiscount.Text = "5%";
        editor.AddCustomLineCommand.Execute(null);
        // Cancel drops the unsaved discount and the added line and restores the saved copy: one
        // line of 100 plus 15% tax is 115.
        editor.CancelEditing();
        Assert.False(editor.IsEditing);
        Assert.False(editor.IsDirty);
        Assert.Single(editor.Lines);
        Assert.Equal(DiscountKind.None, editor.OverallDiscount.Value.Kind);
        Assert.Equal(115m, editor.Totals.Total);
    }

    [Fact]
    public async Task A_contact_keeps_the_customer_linked_and_typing_over_the_customer_unlinks_it()
    {
        var editor = await NewQuoteAsync();
        var customer = new CustomerDto { CustomerId = Guid.CreateVersion7(), OrganizationId = Org, Details = new() { Name = "Acme Ltd", Phone = "021 555" } };
        var contact = new CustomerDto { CustomerId = Guid.CreateVersion7(), OrganizationId = Org, Details = new() { Name = "Bea Jones" } };

        // Picking a customer and then a contact links both ids. The contact's name becomes the
        // recipient in the built details, while the phone comes from the customer.
        editor.SelectCustomerSuggestion(customer);
        editor.SelectContactSuggestion(contact);
        Assert.Equal((customer.CustomerId, contact.CustomerId), (editor.CustomerId, editor.ContactCustomerId));
        Assert.Equal(("Acme Ltd", "Bea Jones", "Bea Jones", "021 555"),
            (editor.CustomerEntryText, editor.ContactEntryText, editor.BuildDetails().Recipient.Name, editor.Phone));

        // Clearing the contact unlinks it, and the recipient falls back to the customer's name.
        editor.ClearContactCommand.Execute(null);
        Assert.Equal(("Acme Ltd", null), (editor.RecipientName, editor.ContactCustomerId));
        // Typing over the customer entry drops the customer link. The typed text becomes the
        // recipient and the phone is kept, but the details carry no customer name.
        editor.CustomerEntryText = "Bob Brown";
        Assert.Null(editor.CustomerId);
        Assert.Equal(("Bob Brown", "021 555", null), (editor.RecipientName, editor.Phone, editor.BuildDetails().CustomerName));
    }

    [Fact]
    public async Task An_invoice_due_date_counts_as_an_edit()
    {
        var editor = await NewInvoiceAsync();
        Fill(editor, ("Call-out", 1m, 100m));
        // Saving first gives BeginEdit and CancelEditing a saved copy to work from.
        Assert.True(await editor.SaveAsync());
        editor.BeginEdit();
        Assert.False(editor.IsDirty);
        // Setting DocumentDate makes the invoice dirty; after cancel the saved copy has no DueDate
        // and the editor is clean again.
        editor.DocumentDate = new DateTime(2030, 1, 31);
        Assert.True(editor.IsDirty);
        editor.CancelEditing();
        Assert.Null(editor.DueDate);
        Assert.False(editor.IsDirty);
    }
}

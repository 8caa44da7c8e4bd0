/*
 * Sets up the shared document-template client for receipts. It gives the base class the binary
 * transport, two receipt-specific API routes and the receipt format validator, and adds nothing
 * else.
 */
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Printing;
using JobTracker.Shared.Printing;

namespace JobTracker.Client.Core.Services.Invoices;

internal sealed class ReceiptTemplateClient : DocumentTemplateClient, IReceiptTemplateClient {
	public ReceiptTemplateClient(AuthenticatedBinaryClient files) : base(
		files,
		"api/organizations/receipt-template",
		"api/invoices/receipt-template",
		ReceiptTemplateFormat.Validate) {
	}
}

/*
 * Sets up the shared document-template client for invoices. It passes the binary transport, two
 * API routes and the invoice format validator to the base class and adds no behaviour of its own.
 */
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Printing;
using JobTracker.Shared.Printing;

namespace JobTracker.Client.Core.Services.Invoices;

internal sealed class InvoiceTemplateClient : DocumentTemplateClient, IInvoiceTemplateClient {
	public InvoiceTemplateClient(AuthenticatedBinaryClient files) : base(
		files,
		"api/organizations/invoice-template",
		"api/invoices/template",
		InvoiceTemplateFormat.Validate) {
	}
}

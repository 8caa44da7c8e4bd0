using JobTracker.Client.Core.Services.Printing.Interfaces;

namespace JobTracker.Client.Core.Services.Invoices.Interfaces;

/// <summary>The invoice template, told apart from the other template kinds in DI.</summary>
public interface IInvoiceTemplateClient : IDocumentTemplateClient;

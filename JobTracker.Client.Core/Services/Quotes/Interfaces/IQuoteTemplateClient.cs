using JobTracker.Client.Core.Services.Printing.Interfaces;

namespace JobTracker.Client.Core.Services.Quotes.Interfaces;

/// <summary>The quote template, told apart from the other template kinds in DI.</summary>
public interface IQuoteTemplateClient : IDocumentTemplateClient;

using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Printing;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Shared.Printing;

namespace JobTracker.Client.Core.Services.Quotes;

/// <summary>
/// Binds the shared quote template format to its own settings and print routes.
/// </summary>
internal sealed class QuoteTemplateClient(AuthenticatedBinaryClient files)
    : DocumentTemplateClient(
        files,
        "api/organizations/quote-template",
        "api/quotes/template",
        QuoteTemplateFormat.Validate), IQuoteTemplateClient;

using JobTracker.Client.Core.Services.Printing.Interfaces;

namespace JobTracker.Client.Core.Services.Jobs.Interfaces;

/// <summary>The job-card template, told apart from the other template kinds in DI.</summary>
public interface IJobCardTemplateClient : IDocumentTemplateClient;

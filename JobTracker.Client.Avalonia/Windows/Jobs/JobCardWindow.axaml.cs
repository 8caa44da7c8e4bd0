/*
 * Shows a print preview for job cards by turning a JobCardViewModel into a DocumentPreviewSource
 * for the base window. The title, paper-preference key, print check, caption and PDF file name are
 * passed as delegates, so they are read from the model's current cards when used. Rendering
 * reloads the model and then picks a renderer. Create resolves every dependency from the app's
 * service container and builds both the view model and the window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JobTracker.Client.Avalonia;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Services.Printing;
using JobTracker.Client.Avalonia.Windows.Printing;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Shared.Enums.Accounts;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows.Jobs;

public sealed class JobCardWindow : DocumentPreviewWindow
{
    /// <summary>
    /// Sets only the window kind; no preview source or DataContext is attached.
    /// </summary>
    public JobCardWindow() => RememberedWindow.SetKind(this, DesktopWindowKind.JobCards);

    public JobCardWindow(JobCardViewModel model, IPreferencesService preferences, ServerEventsService events, OrganizationSessionStore session)
        : base(Source(model), preferences, events, session)
    { DataContext = model; RememberedWindow.SetKind(this, DesktopWindowKind.JobCards); }

    /// <summary>
    /// One card with reference 42 gives caption "Job 42" and file "Job-42.pdf"; three cards give "3
    /// job cards" and "Job-cards.pdf".
    /// </summary>
    private static DocumentPreviewSource Source(JobCardViewModel model) => new(model.OrganizationId, "Job cards", "printing.job_cards.paper", () => model.CanPrint, () => model.Cards.Count == 1 ? $"Job {model.Cards[0].Job.JobReference}" : $"{model.Cards.Count} job cards", () => model.Cards.Count == 1 ? $"Job-{model.Cards[0].Job.JobReference}.pdf" : "Job-cards.pdf", async (JobCardPaper paper, CancellationToken ct) =>
    {
        // A failed load ends rendering with the model's error message as the exception text.
        if (!await model.LoadAsync(ct)) throw new InvalidOperationException(model.ErrorMessage);
        var template = model.Template;
        // With no template the built-in renderer is used; only the spreadsheet renderer receives
        // the cancellation token.
        return template is null ? JobCardRenderer.Create(model.Cards, model.Logo, paper) : SpreadsheetJobCardRenderer.Create(template, model.Cards, model.Logo, paper, ct);
    }, null);

    public static JobCardWindow Create(Guid organizationId, IEnumerable<Guid> jobIds)
    {
        // The same session instance is given to both the view model and the base window.
        var services = AppBootstrapper.Services; var session = services.GetRequiredService<OrganizationSessionStore>();
        return new(new(services.GetRequiredService<IJobsClientService>(), services.GetRequiredService<IOrganizationImageClientService>(), session, organizationId, [.. jobIds], services.GetRequiredService<IJobCardTemplateClient>()), services.GetRequiredService<IPreferencesService>(), services.GetRequiredService<ServerEventsService>(), session);
    }
}

/*
 * Loads printable job cards for a set of jobs in one organization, plus the logo and template
 * named by the first card. LoadAsync fetches the cards one at a time and checks each one. It
 * publishes Cards, Logo and Template together only when every step succeeds, and any failure
 * clears them. After every await, IsCurrent makes sure the call is still the latest, the same
 * organization object is still selected, printing is still allowed and the token is not cancelled,
 * so stale results are dropped. LoadedVersion goes up on every publish or clear.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Models.Organizations;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.Services.Printing.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Jobs;

public sealed partial class JobCardViewModel : ObservableObject
{
    private readonly IJobsClientService _jobs;
    private readonly IOrganizationImageClientService _images;
    private readonly OrganizationSessionStore _session;
    private readonly IJobCardTemplateClient? _templates;
    /// <summary>
    /// Counts LoadAsync calls. Only the call whose number still matches may change state or reset
    /// IsBusy.
    /// </summary>
    private int _request;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private int _loadedVersion;

    public JobCardViewModel(
        IJobsClientService jobs,
        IOrganizationImageClientService images,
        OrganizationSessionStore session,
        Guid organizationId,
        IReadOnlyList<Guid> jobIds,
        IJobCardTemplateClient? templates = null)
    {
        _jobs = jobs;
        _images = images;
        _session = session;
        _templates = templates;
        OrganizationId = organizationId;
        // Duplicates are removed here, so the 25-job limit counts distinct jobs: three ids with
        // one repeated leave two.
        JobIds = jobIds.Distinct().ToArray();
        Cards = [];
    }

    public Guid OrganizationId { get; }
    public IReadOnlyList<Guid> JobIds { get; }
    public IReadOnlyList<JobCardDto> Cards { get; private set; }
    public byte[]? Logo { get; private set; }
    public byte[]? Template { get; private set; }

    /// <summary>
    /// False when no organization is selected, when the selected one is a different organization,
    /// or when its permissions lack either job viewing or job printing.
    /// </summary>
    public bool CanPrint
    {
        get
        {
            var organization = _session.Selected;
            var permissions = organization?.PermissionSnapshot;
            return organization is not null
                   && permissions is not null
                   && organization.OrganizationId == OrganizationId
                   && permissions.Can("jobs.view")
                   && permissions.Can("jobs.print");
        }
    }

    public async Task<bool> LoadAsync(CancellationToken ct = default)
    {
        // Captures a new request number and the selected organization object, so later checks can
        // detect a newer call or a change of organization.
        var request = ++_request;
        var scope = _session.Selected;
        ErrorMessage = string.Empty;
        // Rejects an empty list, more than 25 jobs, or an empty Guid before any network call is
        // made.
        if (!CanPrint || JobIds.Count is < 1 or > 25 || JobIds.Contains(Guid.Empty))
        {
            ErrorMessage = "Select up to 25 saved jobs with permission to print job cards.";
            IsBusy = false;
            Clear();
            return false;
        }

        IsBusy = true;
        try
        {
            var cards = new List<JobCardDto>(JobIds.Count);
            foreach (var id in JobIds)
            {
                var result = await _jobs.GetCardAsync(new GetJobCardRequest { OrganizationId = OrganizationId, JobId = id }, ct);
                // A stale or cancelled call returns without touching Cards or ErrorMessage, which
                // leaves a newer call's state intact.
                if (!IsCurrent(ct, request, scope)) return false;
                if (!result.Success || result.Data is null)
                {
                    ErrorMessage = result.ErrorMessage ?? "A job card could not be loaded.";
                    Clear();
                    return false;
                }

                // Rejects a response for a different organization or job, or one with a blank job
                // number.
                if (result.Data.Job.OrganizationId != OrganizationId ||
                    result.Data.Job.JobId != id ||
                    string.IsNullOrWhiteSpace(result.Data.Job.JobNumber))
                {
                    ErrorMessage = "The saved job-card details are incomplete. Please try again.";
                    Clear();
                    return false;
                }

                cards.Add(result.Data);
            }

            byte[]? logo = null;
            // The logo and template versions come from the first card only. The list holds at
            // least one card here, because JobIds is non-empty and every id added a card.
            if (cards[0].DocumentLogoVersion is { Length: > 0 } logoVersion)
            {
                var image = await _images.DownloadJobCardLogoAsync(OrganizationId, logoVersion, ct);
                if (!IsCurrent(ct, request, scope)) return false;
                if (!image.Success || image.Bytes is not { Length: > 0 })
                {
                    ErrorMessage = image.Message ?? "The company's document logo could not be loaded.";
                    Clear();
                    return false;
                }

                logo = image.Bytes;
            }

            byte[]? template = null;
            if (cards[0].TemplateVersion is { Length: > 0 } templateVersion)
            {
                // When a card names a template but no template client was given, this throws, and
                // the general catch turns it into the connection message.
                if (_templates is null) throw new InvalidOperationException("Template loading is unavailable.");
                template = await _templates.DownloadAsync(OrganizationId, templateVersion, true, ct);
                if (!IsCurrent(ct, request, scope)) return false;
            }

            Cards = cards;
            Logo = logo;
            Template = template;
            LoadedVersion++;
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller's own token returns quietly, with no message and nothing
            // cleared.
            return false;
        }
        catch
        {
            if (IsCurrent(ct, request, scope))
            {
                ErrorMessage = "The job cards could not be loaded. Check the connection and try again.";
                Clear();
            }

            return false;
        }
        finally
        {
            // Only the latest call resets IsBusy, so an older call that finishes late cannot hide
            // a newer call's busy state.
            if (request == _request) IsBusy = false;
        }
    }

    private void Clear()
    {
        Cards = [];
        Logo = null;
        Template = null;
        LoadedVersion++;
    }

    private bool IsCurrent(CancellationToken ct, int request, OrganizationDto? scope)
    {
        // The organization is compared by reference, so a reselected organization object counts as
        // a change even when it has the same id.
        return !ct.IsCancellationRequested && request == _request && ReferenceEquals(scope, _session.Selected) && CanPrint;
    }
}

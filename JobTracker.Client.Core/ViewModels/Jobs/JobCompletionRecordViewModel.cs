/*
 * Presents one completion record for display. It formats the recording time locally and lists each
 * item on its own line, marked as returned or outstanding.
 */
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Core.ViewModels.Jobs;

public sealed class JobCompletionRecordViewModel
{
    private readonly JobCompletionDto _record;

    public JobCompletionRecordViewModel(JobCompletionDto record)
    {
        _record = record;
    }

    public Guid CompletionId => _record.CompletionId;
    public string WorkDone => _record.WorkDone;
    public string PerformedBy => _record.PerformedBy;
    public string RecordedDisplay => $"Recorded by {_record.RecordedByName}";
    public string DateDisplay => JobDateTimeText.LocalTimestamp(_record.RecordedUtc);
    /// <summary>
    /// Items are joined with newlines. An empty item list gives an empty string, and HasItems
    /// reports that case.
    /// </summary>
    public string ItemsDisplay => string.Join('\n', _record.Items.Select(item =>
        item.Name + " - " + (item.IsAccountedFor ? "Returned / accounted for" : "Outstanding")));
    public bool HasStockUsed => _record.StockUsed.Count > 0;
    public IReadOnlyList<JobStockUsedDto> StockUsed => _record.StockUsed;
    public bool HasItems => _record.Items.Count > 0;
}

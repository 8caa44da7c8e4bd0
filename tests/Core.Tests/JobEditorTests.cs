/*
 * Exercises JobEditorViewModel against a fake jobs service: validation before the first save,
 * creation defaults, saving with a concurrency conflict, and the complete, reopen and archive
 * flow. The fake answers each change by echoing the request's job id with ExpectedRevision + 1, so
 * each accepted change raises the revision by one. EditorAsync gives every editor the full Rights
 * set and a saved callback that increments _saves, which tests read to count accepted changes.
 */
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;
using TELRATRONet.Base.Shared.Commands.Responses;
using static Core.Tests.Server;

namespace Core.Tests;

public sealed class JobEditorTests
{
    /// <summary>
    /// Granted to every editor's session so that missing rights block none of the steps tested
    /// here.
    /// </summary>
    private static readonly string[] Rights =
        ["jobs.view", "jobs.create", "jobs.edit", "jobs.complete", "jobs.reopen", "jobs.archive"];

    private int _saves;
    /// <summary>
    /// Each handler replies with revision ExpectedRevision + 1; for example, a save expecting 0
    /// gets revision 1 back. Status and archive replies carry the fixed Details() rather than the
    /// editor's own fields.
    /// </summary>
    private readonly Fake<IJobsClientService> _jobs = Fake<IJobsClientService>.Create()
        .On<SaveJobAction, JobDto>(nameof(IJobsClientService.SaveAsync), request => Ok(Job(request.JobId,
            request.ExpectedRevision + 1, JobStatus.Open, request.Details)))
        .On<SetJobStatusAction, JobDto>(nameof(IJobsClientService.SetStatusAsync), request => Ok(Job(request.JobId,
            request.ExpectedRevision + 1, request.Status, Details())))
        .On<SetJobArchivedAction, JobDto>(nameof(IJobsClientService.SetArchivedAsync), request => Ok(Job(request.JobId,
            request.ExpectedRevision + 1, JobStatus.Open, Details(), request.Archived)));

    /// <summary>
    /// Fixed details of a workshop job with a due date and time, used for jobs handed to the editor
    /// and in status and archive replies.
    /// </summary>
    private static JobDetailsDto Details() => new()
    {
        Title = "Fix tap", Description = "Dripping", WorkSetting = JobWorkSetting.Workshop,
        DueDate = new DateOnly(2030, 3, 4), DueTime = new TimeOnly(16, 0)
    };

    private static JobDto Job(Guid id, long revision, JobStatus status, JobDetailsDto details, bool archived = false) => new()
    {
        JobId = id, OrganizationId = Org, JobNumber = "42", Revision = revision, Status = status, Details = details, IsArchived = archived
    };

    private async Task<JobEditorViewModel> EditorAsync(JobDto? job = null)
        => new(_jobs.Service, await Session(Rights), () => { _saves++; return Task.CompletedTask; }, job);

    [Fact]
    public async Task A_new_job_is_refused_until_title_work_and_schedule_are_given()
    {
        // Each step fills one more field and then saves, and the message names the next thing
        // missing. After the date alone it still asks for due date and time because no time is
        // set. Setting WorkSettingIndex to 1 changes the demand to an appointment.
        var editor = await EditorAsync();
        foreach (var (fill, message) in new (Action, string)[]
        {
            (() => { }, "Enter a job title."),
            (() => editor.Title = "Replace cylinder", "Describe the work requested."),
            (() => editor.Description = "Leaking", "Choose the due date and time."),
            (() => editor.Date = new DateTime(2030, 3, 4), "Choose the due date and time."),
            (() => editor.WorkSettingIndex = 1, "Choose the appointment date and time.")
        })
        {
            fill();
            await editor.SaveCommand.ExecuteAsync(null);
            Assert.Equal(message, editor.ErrorMessage);
        }
        // Validation failures never reach the service.
        Assert.Empty(_jobs.Calls);
        Assert.False(editor.IsSaved);
        Assert.True(editor.IsDirty);
    }

    [Fact]
    public async Task Creation_defaults_set_the_date_without_counting_as_an_edit_but_leave_a_chosen_date_alone()
    {
        // Preferences ask for the job card to be printed and for a default date two days ahead.
        _jobs.On<GetJobCreationPreferencesRequest, JobCreationPreferencesDto>(nameof(IJobsClientService.GetCreationPreferencesAsync),
            _ => Ok(new JobCreationPreferencesDto { PrintJobCard = true, DefaultDateOffsetDays = 2 }));
        var editor = await EditorAsync();
        await editor.InitializeCreationPreferencesAsync();
        // For example, the default date is today plus 2, and IsDirty stays false because a default
        // is not a user edit.
        Assert.Equal((DateTime.Today.AddDays(2), true, false), (editor.Date, editor.PrintOnCreate, editor.IsDirty));

        var choosing = await EditorAsync();
        // Once the date choice is preserved, the default is not applied and Date stays null.
        choosing.PreserveDateChoice();
        await choosing.InitializeCreationPreferencesAsync();
        Assert.Null(choosing.Date);
    }

    [Fact]
    public async Task Saving_creates_the_job_once_and_a_conflict_keeps_the_edits_but_blocks_them()
    {
        var editor = await EditorAsync();
        var raised = 0;
        editor.Saved += () => raised++;
        (editor.Title, editor.Description, editor.WorkSettingIndex) = ("Replace cylinder", "Leaking", 1);
        (editor.Date, editor.AppointmentTime) = (new DateTime(2030, 3, 4), new TimeSpan(9, 30, 0));
        await editor.SaveCommand.ExecuteAsync(null);

        var sent = Assert.Single(_jobs.Requests<SaveJobAction>(nameof(IJobsClientService.SaveAsync)));
        // A new job is sent with ExpectedRevision 0 and the JobId the editor already holds.
        Assert.Equal((editor.JobId, 0L), (sent.JobId, sent.ExpectedRevision));
        // A mobile job's schedule is its appointment, not a due time.
        Assert.Equal((new DateOnly(2030, 3, 4), new TimeOnly(9, 30)), (sent.Details.AppointmentDate, sent.Details.AppointmentTime));
        Assert.Null(sent.Details.DueDate);
        Assert.Equal(("Job created.", string.Empty), (editor.StatusMessage, editor.ErrorMessage));
        Assert.True(editor.IsSaved);
        Assert.False(editor.IsEditing);
        Assert.False(editor.IsDirty);
        // A successful save runs the callback and raises Saved once each.
        Assert.Equal((1, 1), (_saves, raised));
        // The appointment time survives the round trip through the reply's details.
        Assert.Equal(new TimeSpan(9, 30, 0), editor.AppointmentTime);

        editor.BeginEditCommand.Execute(null);
        editor.Title = "Replace cylinder and valve";
        // Replacing the SaveAsync handler makes the next save fail with a concurrency conflict.
        _jobs.On<SaveJobAction, JobDto>(nameof(IJobsClientService.SaveAsync),
            _ => Fail<JobDto>(ErrorType.ConcurrencyConflict, "Someone else changed this job."));
        await editor.SaveCommand.ExecuteAsync(null);
        // The second save expects revision 1, the revision the first save returned.
        Assert.Equal(1L, _jobs.Requests<SaveJobAction>(nameof(IJobsClientService.SaveAsync)).Last().ExpectedRevision);
        Assert.Equal("Someone else changed this job.", editor.ErrorMessage);
        Assert.Equal("Replace cylinder and valve", editor.Title);
        // After the conflict the edits are kept but editing is blocked, the revision stays at 1
        // and the saved callback does not run again.
        Assert.True(editor.HasRemoteChanges);
        Assert.False(editor.CanEdit);
        Assert.Equal(1L, editor.Revision);
        Assert.Equal(1, _saves);
    }

    [Fact]
    public async Task Only_a_clean_open_saved_job_can_be_completed_and_a_completed_one_moves_on()
    {
        // A saved open job at revision 3 with no pending edits can be completed.
        var editor = await EditorAsync(Job(Guid.CreateVersion7(), 3, JobStatus.Open, Details()));
        Assert.True(editor.CanComplete);

        editor.BeginEditCommand.Execute(null);
        editor.Notes = "Bring a ladder";
        // An unsaved notes edit makes the job impossible to complete, and asking for a draft
        // returns null with an error.
        Assert.False(editor.CanComplete);
        Assert.Null(editor.CreateCompletionDraft(false, "Sam"));
        Assert.StartsWith("This job cannot be completed now.", editor.ErrorMessage);
        editor.CancelEditing();

        // After the edit is cancelled a draft is created; while it is open CanComplete is false
        // and a second draft is refused.
        var draft = editor.CreateCompletionDraft(false, "Sam");
        Assert.NotNull(draft);
        Assert.False(editor.CanComplete);
        Assert.Null(editor.CreateCompletionDraft(false, "Sam"));
        draft.WorkDone = "Replaced the washer";
        await draft.SaveCommand.ExecuteAsync(null);
        var sent = Assert.Single(_jobs.Requests<SetJobStatusAction>(nameof(IJobsClientService.SetStatusAsync)));
        // The status change expects revision 3 and carries the work done and the performer passed
        // to CreateCompletionDraft; the reply moves the editor to revision 4.
        Assert.Equal((3L, JobStatus.Completed, "Replaced the washer", "Sam"),
            (sent.ExpectedRevision, sent.Status, sent.Completion!.WorkDone, sent.Completion.PerformedBy));
        Assert.Equal(("Job completed.", "Completed"), (editor.StatusMessage, editor.StatusDisplay));
        await editor.CloseCompletionDraftAsync();

        Assert.False(editor.CanComplete);
        Assert.False(editor.CanStartEditing);
        Assert.True(editor.CanReopen);
        await editor.ReopenCommand.ExecuteAsync(null);
        Assert.Equal(JobStatus.Open, _jobs.Requests<SetJobStatusAction>(nameof(IJobsClientService.SetStatusAsync)).Last().Status);
        // Reopen expects revision 4, so the reply leaves the editor at 5.
        Assert.Equal(("Job reopened.", 5L), (editor.StatusMessage, editor.Revision));
        Assert.True(editor.CanComplete);

        // The archive reply sets IsArchived from request.Archived, and an archived job can be
        // neither completed nor edited.
        await editor.ArchiveOrRestoreCommand.ExecuteAsync(null);
        Assert.Equal(("Archived", "Restore job"), (editor.StatusDisplay, editor.ArchiveLabel));
        Assert.False(editor.CanComplete);
        Assert.False(editor.CanStartEditing);
        // _saves ends at 3 after the three accepted server changes.
        Assert.Equal(3, _saves);
    }
}

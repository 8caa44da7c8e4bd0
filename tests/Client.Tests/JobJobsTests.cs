/*
 * These tests drive the jobs area of the client headlessly. Each test signs up a fresh user with a
 * named organization, resolves view models and services from that session, and seeds records
 * straight through the jobs and customers client services, the way another member would. It then
 * drives view-model commands, and at times real Avalonia views and windows, asserting on rows,
 * messages and what the server stored. The static helpers read the current session, so
 * WorkspaceAsync must run first in every test. List reloads are asynchronous, so assertions wait
 * on SettleAsync or UntilAsync before reading rows.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Views.Jobs;
using JobTracker.Client.Avalonia.Views.Shell;
using JobTracker.Client.Avalonia.Windows.Jobs;
using JobTracker.Client.Core.Enums.Customers;
using JobTracker.Client.Core.Enums.Jobs;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Organizations;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Workspace;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Limits;
using static JobTracker.Tests.Client.Harness.Session;

namespace JobTracker.Tests.Client;

/// <summary>The dashboard, the jobs list, job editing, sign-off, item checks and suggested items, through the program's own composition.</summary>
public class JobJobsTests
{
    /// <summary>
    /// The null-forgiving read assumes sign-up has already selected an organization, so any helper
    /// using Org is only valid after WorkspaceAsync.
    /// </summary>
    private static Guid Org => Get<OrganizationSessionStore>().Selected!.OrganizationId;
    /// <summary>
    /// The signed-in account, used as assignee and performer so the "Mine" filter and the My jobs
    /// tile match the seeded jobs.
    /// </summary>
    private static Guid Me => Get<UserSessionStore>().AccountId;
    /// <summary>
    /// Taken from the local clock, so due dates built from it land in the overdue, today and
    /// this-week buckets relative to the day the tests run.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Seeding through the service bypasses every view model, so the lists only learn of these jobs
    /// by reloading or through live refresh.
    /// </summary>
    private static IJobsClientService Service => Get<IJobsClientService>();

    /// <summary>
    /// Each test passes its own organization name, and the list view model is resolved only after
    /// sign-up, so it sees the selected organization.
    /// </summary>
    private static async Task<JobsViewModel> WorkspaceAsync(string organization)
    {
        await SignUpWithOrganizationAsync("Ada Lovelace", organization);
        return Get<JobsViewModel>();
    }

    /// <summary>A job stored the way another member's editor would store it.</summary>
    private static async Task<JobDto> StoreAsync(string title, DateOnly? due = null, Guid? assignee = null, params string[] items)
    {
        // No ExpectedRevision is set, so this stores a new job. Without a due date it defaults to
        // a week out, which keeps it off the overdue and today tiles. A null assignee leaves it
        // unassigned, and each item name gets a fresh id.
        var response = await Service.SaveAsync(new SaveJobAction
        {
            OrganizationId = Org, JobId = Guid.CreateVersion7(), Assignment = new JobAssignmentInputDto { AccountId = assignee },
            Details = new JobDetailsDto
            {
                Title = title, Description = "Work requested", DueDate = due ?? Today.AddDays(7), DueTime = new TimeOnly(9, 0), TimeZoneId = TimeZoneInfo.Local.Id,
                Items = items.Select(name => new JobItemDto { ItemId = Guid.NewGuid(), Name = name }).ToArray()
            }
        });
        // The error message is passed along so a failed seed reports the server's reason instead
        // of a later null dereference on Data.
        Assert.True(response.Success, response.ErrorMessage);
        return response.Data!;
    }

    /// <summary>
    /// Uses the revision of the DTO passed in, so callers hand over the latest returned job.
    /// AccountedItemIds is empty, so every item stays outstanding after completion.
    /// </summary>
    private static async Task<JobDto> CompleteAsync(JobDto job) => (await Service.SetStatusAsync(new SetJobStatusAction
    {
        OrganizationId = Org, JobId = job.JobId, ExpectedRevision = job.Revision, Status = JobStatus.Completed,
        Completion = new() { CompletionId = Guid.CreateVersion7(), WorkDone = "Done", PerformedBy = "Ada Lovelace", PerformedByAccountId = Me, AccountedItemIds = [] }
    })).Data!;

    /// <summary>
    /// Reads back what the server persisted, to check a save independently of the editor's own
    /// copy.
    /// </summary>
    private static async Task<JobDto> ReadAsync(Guid jobId) => (await Service.GetAsync(new GetJobRequest { OrganizationId = Org, JobId = jobId })).Data!;

    /// <summary>The editor the list hands to its window, given the fields marked *.</summary>
    private static JobEditorViewModel Fill(JobEditorViewModel editor, string title, int hour = 9)
    {
        editor.Title = title;
        editor.Description = "Work requested";
        // Tomorrow keeps the job out of the overdue bucket; the appointment is on the half hour,
        // so the default hour 9 gives 09:30, which the creation test expects as TimeOnly(9, 30).
        editor.Date = DateTime.Today.AddDays(1);
        editor.AppointmentTime = new TimeSpan(hour, 30, 0);
        return editor;
    }

    /// <summary>
    /// A filter change runs ApplyFiltersCommand apart from the busy flag, so both are checked to
    /// avoid reading rows before the reload has started or finished.
    /// </summary>
    private static async Task SettleAsync(JobsViewModel jobs) => await UntilAsync(() => !jobs.IsBusy && !jobs.ApplyFiltersCommand.IsRunning, "the list never settled");

    [AvaloniaFact]
    public async Task Dashboard_counts_the_open_jobs_and_a_tile_opens_the_list_with_that_filter()
    {
        var jobs = await WorkspaceAsync("Dashboard Plumbing");
        // Seeded so each tile counts exactly one job: the cylinder is overdue and mine, and the
        // boiler is due today but unassigned.
        var overdue = await StoreAsync("Replace hot water cylinder", Today.AddDays(-3), Me);
        await StoreAsync("Service boiler", Today);
        // Completed, so the tap leaves the Today count and becomes the single job awaiting review.
        await CompleteAsync(await StoreAsync("Fix tap", Today));
        var dashboard = Get<JobDashboardViewModel>();
        // The jobs were stored after sign-up, so the tiles are reloaded before their counts are
        // read.
        await dashboard.RefreshLiveAsync();
        long? Count(JobDashboardSection section) => dashboard.Tiles.Single(tile => tile.Section == section).Count;
        Assert.Equal((1L, 1L, 1L, 1L), (Count(JobDashboardSection.Overdue)!.Value, Count(JobDashboardSection.Today)!.Value,
            Count(JobDashboardSection.MyJobs)!.Value, Count(JobDashboardSection.AwaitingReview)!.Value));

        // The shell hands the tile's section to the jobs list, which shows that one view.
        JobDashboardSection? requested = null;
        dashboard.JobsRequested += section => requested = section;
        // Running the tile's command only raises JobsRequested; the list is driven by hand below
        // with the captured section.
        dashboard.Tiles.Single(tile => tile.Section == JobDashboardSection.Overdue).OpenCommand.Execute(null);
        Assert.Equal(JobDashboardSection.Overdue, requested);
        // The list is initialized before a section is applied, so the section filter replaces an
        // already loaded view.
        await jobs.InitializeAsync();
        await jobs.ShowDashboardSectionAsync(requested!.Value);
        await SettleAsync(jobs);
        Assert.Equal([overdue.JobId], jobs.Rows.Select(row => row.Id));
        await jobs.ShowDashboardSectionAsync(JobDashboardSection.AwaitingReview);
        await SettleAsync(jobs);
        // The completed tap is the only job awaiting review, so the list switches from the overdue
        // job to it.
        Assert.Equal(["Fix tap"], jobs.Rows.Select(row => row.Title));
    }

    [AvaloniaFact]
    public async Task The_jobs_list_searches_filters_pages_and_keeps_its_columns_and_split_view()
    {
        var jobs = await WorkspaceAsync("Finding Plumbing");
        await StoreAsync("Service boiler at Queen Street", Today, Me);
        // One page of unassigned jobs 40 days out, plus the Queen Street job, makes PageSize + 1
        // jobs. The first page is full and the second holds one. The distant date also keeps them
        // out of "this week".
        for (var i = 0; i < JobLimits.PageSize; i++) await StoreAsync($"Routine check {i:00}", Today.AddDays(40));
        await jobs.InitializeAsync();
        Assert.Equal(JobLimits.PageSize, jobs.Rows.Count);
        Assert.True(jobs.CanNext);

        // A filter change still loading disables paging, so no page is read with filters it never used.
        jobs.Search = "Queen Street";
        // Read straight after setting Search, before the filtered load completes, to prove paging
        // is already disabled.
        Assert.False(jobs.CanNext);
        await UntilAsync(() => jobs.Rows.Count == 1 && !jobs.IsBusy, "the search never applied");
        jobs.Search = string.Empty;
        // Mine plus This week leaves only the Queen Street job, since the routine checks are
        // unassigned and six weeks out.
        jobs.SelectedAssignmentFilter = jobs.AssignmentFilters.Single(option => option.Filter == JobAssignmentFilter.Mine);
        jobs.SelectedDateFilter = JobsViewModel.DateFilters.Single(option => option.Value == JobDateFilter.ThisWeek);
        await UntilAsync(() => jobs.Rows.Count == 1 && !jobs.IsBusy && !jobs.ApplyFiltersCommand.IsRunning, "my jobs this week never showed");
        Assert.Equal("Service boiler at Queen Street", jobs.Rows.Single().Title);

        // The first option in each list is the unfiltered choice, restoring all PageSize + 1 jobs.
        jobs.SelectedAssignmentFilter = jobs.AssignmentFilters[0];
        jobs.SelectedDateFilter = JobsViewModel.DateFilters[0];
        await SettleAsync(jobs);
        await jobs.NextCommand.ExecuteAsync(null);
        // Page 2 holds the single job left over from PageSize + 1.
        Assert.Equal(("Page 2", 1), (jobs.PageDisplay, jobs.Rows.Count));

        // Columns and the split view are stored with the user's list preferences and come back in a new list.
        jobs.SetColumnVisible(JobListColumn.JobNumber, true);
        // Waits for the column save to finish before the split toggle starts its own layout save.
        await UntilAsync(() => !jobs.SyncLayoutCommand.IsRunning, "the layout never saved");
        await jobs.ToggleSplitCommand.ExecuteAsync(null);
        Assert.True(jobs.IsSplit);
        // Splitting creates two panes with fixed titles, and the first pane loads its own page of
        // rows.
        Assert.Equal(("Workshop", "Mobile"), (jobs.FirstPane!.PaneTitle, jobs.SecondPane!.PaneTitle));
        await UntilAsync(() => !jobs.SyncLayoutCommand.IsRunning && !jobs.FirstPane.IsBusy, "the split never saved");
        Assert.Equal(JobLimits.PageSize, jobs.FirstPane.Rows.Count);
        var again = Get<JobsViewModel>();
        // Only preferences are initialized here, so the asserts show the column and split came
        // back from storage rather than from the list above.
        await again.InitializePreferencesAsync();
        Assert.Contains(JobListColumn.JobNumber, again.Layout.VisibleColumns);
        Assert.True(again.IsSplit);
    }

    [AvaloniaFact]
    public async Task A_job_is_created_blank_and_for_a_customer_but_not_for_an_archived_one()
    {
        var jobs = await WorkspaceAsync("Creating Plumbing");
        await jobs.InitializeAsync();
        JobEditorViewModel? editor = null;
        // The list hands new editors out through this event; the handler stays attached, so later
        // editors opened by the list also land in the variable.
        jobs.EditorRequested += opened => editor = opened;
        jobs.NewJobCommand.Execute(null);
        // Creation preferences and assignees are loaded first, so the assignee list holds the
        // signed-in member to select.
        await editor!.InitializeCreationPreferencesAsync();
        await editor.LoadAssigneesAsync();
        // Work setting index 1 is saved as OnSite, as the assertion below checks.
        Fill(editor, "Replace hot water cylinder").WorkSettingIndex = 1;
        editor.CustomerEntryText = "Ada Lovelace";
        editor.SelectedAssignee = editor.Assignees.Single(member => member.AccountId == Me);
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Job created.", editor.StatusMessage);
        // The saved job carries the work setting, the assignee and the 09:30 appointment from
        // Fill.
        Assert.Equal((JobWorkSetting.OnSite, Me, new TimeOnly(9, 30)), (editor.SavedJob!.Details.WorkSetting, editor.SavedJob.AssignedToAccountId, editor.SavedJob.Details.AppointmentTime));
        await SettleAsync(jobs);
        Assert.Equal(["Replace hot water cylinder"], jobs.Rows.Select(row => row.Title));

        // A customer row's "Create job" reads the customer again; an archived one is refused.
        var customers = Get<ICustomersClientService>();
        // Each customer is created with a fresh id and operation id and the same phone, so the
        // copy into the editor can be checked.
        async Task<CustomerDto> CustomerAsync(string name) => (await customers.SaveAsync(new SaveCustomerAction
        { OrganizationId = Org, CustomerId = Guid.CreateVersion7(), OperationId = Guid.NewGuid(), Details = new CustomerDetailsDto { Name = name, Phone = "021 555 0123" } })).Data!;
        var charles = await CustomerAsync("Charles Babbage");
        var gone = await CustomerAsync("Gone Limited");
        // Archived using the revision from its creation, so the customer row action below meets an
        // archived record.
        await customers.SetArchivedAsync(new SetCustomerArchivedAction { OrganizationId = Org, CustomerId = gone.CustomerId, ExpectedRevision = gone.Revision, Archived = true });
        var directory = Get<CustomersViewModel>();
        // Customer rows ask the jobs list to open an editor; wiring this event routes "Create job"
        // into the handler set above.
        directory.NewJobRequested += jobs.NewJobForCustomer;
        await directory.RunRowActionAsync(gone, CustomerRowAction.CreateJob);
        // The customer is read again before any editor opens, so the archived one is refused with
        // a message.
        Assert.Equal("This customer is no longer available for new jobs.", directory.ErrorMessage);
        await directory.RunRowActionAsync(charles, CustomerRowAction.CreateJob);
        // The editor variable now holds the editor opened for Charles, filled from the stored
        // customer's name and phone.
        Assert.Equal(("Charles Babbage", "021 555 0123"), (editor.CustomerEntryText, editor.Phone));
        await Fill(editor, "Rewire shed").SaveCommand.ExecuteAsync(null);
        // The saved job's contact is linked to the customer record, not only to its typed name.
        Assert.Equal(charles.CustomerId, editor.SavedJob!.Details.Contact.CustomerId);
        // From a quote: SalesDocumentJobsTests drives the quote's "Create job" through this editor.
    }

    [AvaloniaFact]
    public async Task A_quick_job_is_captured_then_becomes_a_job_once()
    {
        var jobs = await WorkspaceAsync("Quick Plumbing");
        await jobs.InitializeAsync();
        QuickJobEditorViewModel? quick = null;
        jobs.QuickEditorRequested += opened => quick = opened;
        jobs.QuickJobCommand.Execute(null);
        // Save stays disabled until notes are entered.
        Assert.False(quick!.SaveCommand.CanExecute(null));
        quick.Notes = "Mrs Lovelace rang - leaking cylinder, 12 Queen St, 021 555 0123";
        await quick.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Quick job saved.", quick.StatusMessage);
        await SettleAsync(jobs);
        var row = Assert.Single(jobs.Rows);
        Assert.True(row.IsQuick);
        // The intake record behind the quick row, kept for the later stale-window check.
        var capture = row.IntakeItem!.Intake;

        JobEditorViewModel? editor = null;
        jobs.EditorRequested += opened => editor = opened;
        // Converting opens a job editor seeded from the capture: its intake id and its notes as
        // the description.
        await jobs.RunRowActionAsync(row, JobRowAction.Convert);
        Assert.Equal((capture.IntakeId, quick.Notes), (editor!.SourceIntakeId, editor.Description));
        await Fill(editor, "Leaking cylinder at 12 Queen St").SaveCommand.ExecuteAsync(null);
        // The capture's notes travel with the job as SourceNotes.
        Assert.Equal(quick.Notes, editor.SavedJob!.SourceNotes);
        await SettleAsync(jobs);
        // After conversion only the new job is listed; the quick row is gone.
        Assert.Equal([editor.JobId], jobs.Rows.Select(item => item.Id));

        // A window still showing the capture learns it was converted and refuses to convert it again.
        var stale = new QuickJobEditorViewModel(Service, Get<OrganizationSessionStore>(), () => Task.CompletedTask, capture);
        // Refreshing lets the stale window learn the capture was converted, so converting it again
        // is refused with the message below.
        await stale.RefreshLiveAsync();
        await jobs.ConvertCaptureCommand.ExecuteAsync(stale);
        Assert.Equal("This quick job has already become a job, or your access has changed. Refresh the jobs list.", stale.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task An_open_job_is_edited_rescheduled_assigned_and_given_items_up_to_the_limit()
    {
        var jobs = await WorkspaceAsync("Editing Plumbing");
        // The job's customer changed the phone since; F2 on the row opens the editor as the job stored it.
        var customers = Get<ICustomersClientService>();
        // The customer starts with the phone the job will snapshot.
        var ada = (await customers.SaveAsync(new SaveCustomerAction
        { OrganizationId = Org, CustomerId = Guid.CreateVersion7(), OperationId = Guid.NewGuid(), Details = new CustomerDetailsDto { Name = "Ada Lovelace", Phone = "021 555 0123" } })).Data!;
        var stored = await StoreAsync("Replace hot water cylinder");
        stored = (await Service.SaveAsync(new SaveJobAction
        {
            OrganizationId = Org, JobId = stored.JobId, ExpectedRevision = stored.Revision, Assignment = new(),
            Details = stored.Details with { Contact = new JobContactDto { CustomerId = ada.CustomerId, Name = "Ada Lovelace", Phone = "021 555 0123" } }
        })).Data!;
        // The customer's phone changes afterwards, so the job's stored phone and the customer's
        // differ.
        Assert.True((await customers.SaveAsync(new SaveCustomerAction
        { OrganizationId = Org, CustomerId = ada.CustomerId, OperationId = Guid.NewGuid(), ExpectedRevision = ada.Revision, Details = ada.Details with { Phone = "021 555 0999" } })).Success);
        // A real view in a headless window, so F2 goes through the DataGrid's key handling rather
        // than a command call.
        var window = new Window { Content = new JobsView(jobs, Get<IOrganizationAddressClientService>()), Width = 1200, Height = 800 };
        window.Show();
        await UntilAsync(() => jobs.Rows.Count == 1 && !jobs.IsBusy, "the job never listed");
        var grid = window.GetVisualDescendants().OfType<DataGrid>().First();
        grid.SelectedItem = jobs.Rows.Single();
        grid.Focus();
        // The row must be selected and the grid focused for F2 to reach the editing shortcut.
        window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);
        await UntilAsync(() => window.OwnedWindows.OfType<JobEditorWindow>().Any(), "F2 never opened the editor");
        // Found by its automation name; the customer box is watched to check it does not open its
        // drop-down on its own.
        var customer = window.OwnedWindows.OfType<JobEditorWindow>().Single().GetVisualDescendants().OfType<CommittedAutoCompleteBox>()
            .First(box => AutomationProperties.GetName(box) == "Customer");
        var editor = jobs.Editor;
        await UntilAsync(() => editor.IsEditing && customer.ItemsSource is not null, "the editor never opened for editing");
        // A lookup the box starts by itself for the customer's name has its answer within this pause.
        var settled = DateTime.UtcNow.AddMilliseconds(500);
        // Half a second of waiting lets the box's own lookup for the customer name finish. The
        // editor must then still be clean, keep the job's stored phone rather than the customer's
        // new one, and show no drop-down.
        await UntilAsync(() => DateTime.UtcNow > settled, "the editor never settled");
        Assert.Equal((true, false, "021 555 0123", false), (editor.IsEditing, editor.IsDirty, editor.Phone, customer.IsDropDownOpen));
        // The window is closed, but the editor view model stays usable for the rest of the test.
        window.Close();
        await editor.LoadAssigneesAsync();
        editor.AppointmentTime = new TimeSpan(14, 0, 0);
        editor.SelectedAssignee = editor.Assignees.Single(member => member.AccountId == Me);
        // A pending item entry marks the editor dirty, and Save adds it as an item, as the stored
        // "Ladder" shows.
        editor.Items.NewItemName = "Ladder";
        Assert.True(editor.IsDirty);
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Job saved.", editor.StatusMessage);
        var saved = await ReadAsync(stored.JobId);
        Assert.Equal((new TimeOnly(14, 0), Me, "Ladder"), (saved.Details.DueTime!.Value, saved.AssignedToAccountId!.Value, saved.Details.Items.Single().Name));
        await editor.InitializeHistoryAsync();
        // Newest first: this save, the contact update made through the service, then creation.
        Assert.Equal(["Job updated", "Job updated", "Job created"], editor.History.Select(entry => entry.Description));

        // The 101st item is refused with the item-limit message and the entry is kept.
        editor.BeginEditCommand.Execute(null);
        // Ladder plus Items - 1 parts fill the job up to the limit, so the pending entry below is
        // one over it.
        for (var i = 1; i < JobLimits.Items; i++) Assert.True(editor.Items.TryAdd($"Part {i}"));
        editor.Items.NewItemName = "One too many";
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal("This item cannot be added. Check your access and the item limit, or clear the entry.", editor.Items.ErrorMessage);
        // Saving with an over-limit entry fails, and the editor stays in editing with the entry
        // kept.
        Assert.True(editor.IsEditing);
    }

    [AvaloniaFact]
    public async Task A_job_is_signed_off_with_its_items_and_an_invoice_is_prepared_from_the_sign_off()
    {
        var jobs = await WorkspaceAsync("Sign-off Plumbing");
        // Due today, assigned to the signed-in member, with three items to account for.
        var stored = await StoreAsync("Replace hot water cylinder", Today, Me, "Ladder", "Spare valve", "Pipe wrench");
        await jobs.InitializeAsync();
        // Opening a row's job makes it the list's Editor.
        await jobs.OpenJobCommand.ExecuteAsync(jobs.Rows.Single().JobItem);
        var editor = jobs.Editor;
        // A false first argument starts a sign-off draft; the item-check test passes true and gets
        // an item-check draft instead.
        var draft = editor.CreateCompletionDraft(false, "Ada Lovelace", Me)!;
        await draft.SaveCommand.ExecuteAsync(null);
        // Saving without work done is refused with a message before anything is stored.
        Assert.Equal("Enter the work completed and who performed it.", draft.ErrorMessage);
        draft.WorkDone = "Replaced 180 L cylinder, tested valves";
        foreach (var item in draft.Items.Take(2)) item.IsAccountedFor = true;
        // Two of three items checked leaves one outstanding.
        Assert.Equal("1 outstanding", draft.ItemSummary);
        draft.RaiseInvoice = true;
        Assert.True(draft.CanRaiseInvoice);
        await draft.SaveCommand.ExecuteAsync(null);
        Assert.Equal((JobStatus.Completed, "Job completed."), (editor.SavedJob!.Status, editor.StatusMessage));
        // Once the draft closes, the editor shows the new completion and the outstanding count.
        await editor.CloseCompletionDraftAsync();
        Assert.Equal("Replaced 180 L cylinder, tested valves", Assert.Single(editor.Completions).WorkDone);
        Assert.Equal("1 of 3 items outstanding", editor.CurrentItemsSummary);
        // The list's own sign-off path refuses a job that is no longer open.
        Assert.False(jobs.CanRunRowAction(new JobListRowViewModel(new JobListItemViewModel(editor.SavedJob)), JobRowAction.Complete));

        // The completion window raises the invoice from what the save returned.
        var job = draft.CompletedJob!;
        // The invoice is prepared from the job's returned revision and the draft's completion id,
        // as the completion window does.
        var preview = await Get<IInvoicesClientService>().PrepareAsync(new PrepareInvoiceRequest
        { OrganizationId = Org, Source = new InvoiceOriginDto(InvoiceLinkKind.Job, job.JobId, job.Revision, CompletionId: draft.CompletionId) });
        Assert.True(preview.Success, preview.ErrorMessage);
        Assert.Contains(preview.Data!.Links, link => link.Kind == InvoiceLinkKind.Job && link.RecordId == stored.JobId);
    }

    [AvaloniaFact]
    public async Task Jobs_are_closed_together_reopened_returned_for_review_archived_and_restored_from_the_row_menu()
    {
        var jobs = await WorkspaceAsync("Closing Plumbing");
        // Two completed jobs and one open job, so closing all three can only close two.
        await CompleteAsync(await StoreAsync("Replace hot water cylinder"));
        await CompleteAsync(await StoreAsync("Service boiler"));
        await StoreAsync("Still open");
        var window = new Window { Content = new JobsView(jobs, Get<IOrganizationAddressClientService>()) };
        window.Show();
        await UntilAsync(() => jobs.Rows.Count == 3 && !jobs.IsBusy, "the jobs never listed");
        // All statuses are selected, so completed jobs appear alongside open ones.
        jobs.JobStatuses.SelectAll();
        await SettleAsync(jobs);

        // Bulk close over all three rows; the open job is skipped and counted in the message.
        await jobs.ChangeSelectedStatusAsync(jobs.Rows.ToArray(), JobRowAction.Close);
        Assert.Equal("2 of 3 jobs closed. The other jobs are not eligible.", jobs.ActionMessage);
        await SettleAsync(jobs);

        // The row menu (menu key on the selected row) offers the moves JobWorkflow allows from each status.
        var grid = ((Control)window.Content).GetVisualDescendants().OfType<DataGrid>().First();
        // Selects the row and raises KeyDown with the Apps key on the grid to build its context
        // menu. It then reads and closes the menu and runs the chosen item's command. It waits for
        // the action and the reload before returning.
        async Task<MenuItem> MenuAsync(string title, string header)
        {
            grid.SelectedItem = jobs.Rows.Single(row => row.Title == title);
            grid.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Apps, Source = grid });
            var items = grid.ContextMenu!.Items.OfType<MenuItem>().ToList();
            grid.ContextMenu.Close();
            var item = items.Single(entry => entry.Header as string == header);
            Assert.True(item.Command!.CanExecute(null), header);
            item.Command.Execute(null);
            await UntilAsync(() => !jobs.IsBusy, $"{header} never finished");
            await SettleAsync(jobs);
            return item;
        }
        await MenuAsync("Replace hot water cylinder", "Return for review");
        // Return for review takes a closed job back to Completed.
        Assert.Equal(JobStatus.Completed, jobs.Rows.Single(row => row.Title == "Replace hot water cylinder").JobItem!.Job.Status);
        await MenuAsync("Replace hot water cylinder", "Reopen");
        // Reopen takes it from Completed to Open.
        Assert.Equal(JobStatus.Open, jobs.Rows.Single(row => row.Title == "Replace hot water cylinder").JobItem!.Job.Status);
        await MenuAsync("Service boiler", "Archive");
        // An archived job leaves the default list.
        Assert.DoesNotContain(jobs.Rows, row => row.Title == "Service boiler");
        // Switching the archive choice to archived lists only archived jobs, which is where
        // Restore is offered.
        jobs.ArchiveChoices.Select([true]);
        await SettleAsync(jobs);
        await MenuAsync("Service boiler", "Restore");
        // Once restored, the job leaves the archived view, which then has no rows.
        Assert.Empty(jobs.Rows);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Returned_items_are_recorded_only_when_the_checks_change()
    {
        var jobs = await WorkspaceAsync("Returns Plumbing");
        // Completed with three items and none accounted for.
        var stored = await CompleteAsync(await StoreAsync("Replace hot water cylinder", null, null, "Ladder", "Spare valve", "Pipe wrench"));
        await jobs.InitializeAsync();
        await jobs.OpenJobCommand.ExecuteAsync(jobs.Rows.Single().JobItem);
        var editor = jobs.Editor;
        // Item checks stay available on a completed job.
        Assert.True(editor.UpdateItemsCommand.CanExecute(null));
        var checks = editor.CreateCompletionDraft(true, "Ada Lovelace", Me)!;
        // The item-check draft cannot save until a check changes.
        Assert.False(checks.SaveCommand.CanExecute(null));
        foreach (var item in checks.Items.Where(item => item.Name is "Ladder" or "Spare valve")) item.IsAccountedFor = true;
        Assert.True(checks.SaveCommand.CanExecute(null));
        await checks.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Item checks saved.", "1 of 3 items outstanding"), (editor.StatusMessage, editor.CurrentItemsSummary));
        await editor.CloseCompletionDraftAsync();
        var saved = await ReadAsync(stored.JobId);
        // The stored ids are the first two seeded items, Ladder and Spare valve; both sides are
        // ordered so the comparison ignores order.
        Assert.Equal(stored.Details.Items.Take(2).Select(item => item.ItemId).Order(), saved.AccountedItemIds.Order());
    }

    [AvaloniaFact]
    public async Task Suggested_items_are_saved_offered_in_editors_and_a_remote_change_blocks_a_stale_save()
    {
        var jobs = await WorkspaceAsync("Suggesting Plumbing");
        await jobs.ManageItemSuggestionsCommand.ExecuteAsync(null);
        var suggestions = jobs.ItemSuggestionsEditor;
        foreach (var name in new[] { "Ladder", "Pipe wrench", "Thread seal tape" })
        {
            suggestions.Items.NewItemName = name;
            // AddCommand turns each pending name into a row before the list is saved.
            suggestions.Items.AddCommand.Execute(null);
        }
        await suggestions.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Suggested items saved.", suggestions.StatusMessage);
        jobs.NewJobCommand.Execute(null);
        await jobs.Editor.LoadItemSuggestionsAsync();
        // A new editor offers the saved suggestions as item choices, in the order they were added.
        Assert.Equal(["Ladder", "Pipe wrench", "Thread seal tape"], jobs.Editor.ItemChoices.Select(choice => choice.Name));

        // Another member saves first: the open, edited list may not overwrite it until Use latest reloads it.
        var other = new JobItemSuggestionsViewModel(Service, Get<OrganizationSessionStore>(), () => Task.CompletedTask);
        await other.LoadAsync();
        other.Items.TryAdd("Spanner");
        await other.SaveCommand.ExecuteAsync(null);
        suggestions.Items.TryAdd("Torch");
        // A server change notice for item suggestions marks the open, edited list as stale and
        // blocks its save. The editor's choices pick up Spanner.
        await jobs.RefreshLiveAsync(new(Org, JobTracker.Shared.Enums.WorkspaceChangeKind.ItemSuggestions, null));
        Assert.True(suggestions.HasRemoteChanges);
        Assert.False(suggestions.SaveCommand.CanExecute(null));
        Assert.Contains("Spanner", jobs.Editor.ItemChoices.Select(choice => choice.Name));
        await suggestions.LoadAsync();
        // Loading again gives the three saved names plus Spanner; the unsaved Torch is dropped.
        Assert.Equal(4, suggestions.Items.Rows.Count);
        // Fills from four up to the limit, so the next add is refused.
        for (var i = 4; i < JobLimits.Items; i++) Assert.True(suggestions.Items.TryAdd($"Item {i}"));
        Assert.False(suggestions.Items.TryAdd("Item 101"));
    }

    [AvaloniaFact]
    public async Task A_job_changed_elsewhere_reaches_the_open_list_and_editor_through_the_server_event()
    {
        await WorkspaceAsync("Live Plumbing");
        // The whole shell is shown, so navigation and live updates run through the program's own
        // views.
        var window = new Window { Content = new WorkspaceShellView(Get<WorkspaceViewModel>()), Width = 1200, Height = 800 };
        window.Show();
        // The dashboard's "Create job" opens a blank editor over the jobs list.
        await UntilAsync(() => window.GetVisualDescendants().OfType<Button>().Any(button => button.Content as string == "Create job" && button.IsEffectivelyEnabled), "no Create job on the dashboard");
        // The dashboard button opens an owned editor window titled for creation, which is then
        // closed.
        window.GetVisualDescendants().OfType<Button>().First(button => button.Content as string == "Create job").Command!.Execute(null);
        await UntilAsync(() => window.OwnedWindows.OfType<JobEditorWindow>().Any(editor => editor.Title == "Create job - JobTracker"), "the dashboard never opened a blank job");
        window.OwnedWindows.OfType<JobEditorWindow>().Single().Close();
        // The navigation button is found by its "Jobs" text and clicked with a raised Click event.
        var jobsButton = window.GetVisualDescendants().OfType<Button>().First(button => button.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Jobs"));
        jobsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await UntilAsync(() => window.GetVisualDescendants().OfType<JobsView>().Any(), "the jobs view never showed");
        // The list view model is taken from the view the shell shows, so the live updates below
        // are observed on that instance.
        var jobs = window.GetVisualDescendants().OfType<JobsView>().Single().ViewModel;
        await SettleAsync(jobs);
        Assert.Empty(jobs.Rows);

        // Stored through the service with no refresh call, so the row can only arrive through the
        // server event.
        var stored = await StoreAsync("Replace hot water cylinder");
        await UntilAsync(() => jobs.Rows.Count == 1, "the new job never reached the list");
        await jobs.OpenJobCommand.ExecuteAsync(jobs.Rows.Single().JobItem);
        await UntilAsync(() => window.OwnedWindows.OfType<JobEditorWindow>().Any(), "the editor window never opened");
        var editor = jobs.Editor;
        // Saved with the stored revision while the editor is open, as a change made elsewhere.
        await Service.SaveAsync(new SaveJobAction
        {
            OrganizationId = Org, JobId = stored.JobId, ExpectedRevision = stored.Revision, Assignment = new(),
            Details = stored.Details with { Title = "Replace cylinder and valves" }
        });
        // Both the open editor and the list reload the new title from the same event.
        await UntilAsync(() => editor.Title == "Replace cylinder and valves", "the open editor never reloaded");
        await UntilAsync(() => jobs.Rows.Single().Title == "Replace cylinder and valves", "the list never reloaded");
        window.Close();
    }
}

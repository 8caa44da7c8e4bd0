using System.IO.Compression;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Views.Customers;
using JobTracker.Client.Avalonia.Windows.Customers;
using JobTracker.Client.Core.Enums.Customers;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Organizations;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Customers;
using JobTracker.Shared.Limits;
using JobTracker.Tests.Client.Harness;

namespace JobTracker.Tests.Client;

/// <summary>Customers, merge, Xero contacts import and export, through the program's own view models.</summary>
public class CustomerJobsTests
{
    private const string Contacts = "*ContactName,EmailAddress,PhoneNumber,POAddressLine1,POCity,Colour\r\n"
        + "Babbage Electrical,office@babbage.example,09 555 0100,1 Engine Road,Auckland,blue\r\n"
        + "\"Menabrea, Luigi\",luigi@example.com,,,,\r\n"
        + ",nobody@example.com,,,,\r\n"
        + "Babbage Electrical,again@babbage.example,,,,\r\n";

    private static async Task<CustomersViewModel> WorkspaceAsync(string organization)
    {
        await Session.SignUpWithOrganizationAsync("Ada Lovelace", organization);
        var model = Session.Get<CustomersViewModel>();
        await model.Directory.InitializeAsync();
        return model;
    }

    /// <summary>"Create customer" in the customers view, filled in and saved in the editor it opens.</summary>
    private static async Task<CustomerEditorViewModel> CreateAsync(CustomersViewModel model, string name, string? email = null, string? phone = null,
        string? mobile = null, string? address = null)
    {
        CustomerEditorViewModel? editor = null;
        void Opened(CustomerEditorViewModel opened) => editor = opened;
        model.EditorRequested += Opened;
        model.NewCustomerCommand.Execute(null);
        model.EditorRequested -= Opened;
        Assert.NotNull(editor);
        editor.Name = name;
        editor.Email = email ?? string.Empty;
        editor.Phone = phone ?? string.Empty;
        editor.Mobile = mobile ?? string.Empty;
        editor.Address = address ?? string.Empty;
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.True(editor.IsSaved, editor.ErrorMessage);
        Assert.Equal("Customer saved.", editor.StatusMessage);
        return editor;
    }

    private static async Task<CustomerDto> ReadAsync(Guid organizationId, Guid customerId) =>
        (await Session.Get<ICustomersClientService>().GetAsync(new GetCustomerRequest { OrganizationId = organizationId, CustomerId = customerId })).Data!;

    private static async Task<List<string>> NamesAsync(CustomerSearchViewModel directory, string search = "")
    {
        directory.Search = search;
        await directory.RefreshAsync();
        return directory.Items.Select(item => item.Details.Name).ToList();
    }

    [AvaloniaFact]
    public async Task Customers_are_created_found_edited_with_their_jobs_linked_archived_and_restored()
    {
        var model = await WorkspaceAsync("Lovelace Repairs");
        var ada = await CreateAsync(model, "Ada Lovelace", "ada@example.com", "021 555 0123", address: "12 Queen Street, Auckland");
        var charles = await CreateAsync(model, "Charles Babbage", "charles@example.com");
        Assert.Equal(["Ada Lovelace", "Charles Babbage"], await NamesAsync(model.Directory));
        Assert.Equal(["Ada Lovelace"], await NamesAsync(model.Directory, "Queen Street"));

        // An open job that shows Ada's phone is linked to her and offered for update when the phone changes.
        var jobs = Session.Get<IJobsClientService>();
        var job = (await jobs.SaveAsync(new SaveJobAction
        {
            OrganizationId = ada.OrganizationId, JobId = Guid.CreateVersion7(), Assignment = new JobAssignmentInputDto(),
            Details = new JobDetailsDto { Title = "Replace switchboard", Contact = new JobContactDto { CustomerId = ada.CustomerId, Name = "Ada Lovelace", Phone = "021 555 0123" } }
        })).Data!;
        // The shell hands the server's change event to the customers view, which refreshes its open editors.
        await model.RefreshLiveAsync();
        Assert.Equal([job.JobId], ada.LinkedJobs.Select(row => row.Job.JobId));
        JobDto? opened = null;
        model.JobRequested += linked => opened = linked;
        ada.SelectedJob = ada.LinkedJobs[0];
        ada.OpenSelectedJobCommand.Execute(null);
        Assert.Equal(job.JobId, opened?.JobId);

        ada.BeginEditCommand.Execute(null);
        ada.Phone = "021 555 0199";
        await ada.SaveCommand.ExecuteAsync(null);
        Assert.True(ada.HasPreview, ada.ErrorMessage);
        Assert.Equal(1, ada.UpdatePreview!.MatchingOpenJobs);
        Assert.Equal("Phone", Assert.Single(ada.UpdatePreview.Fields).Field);
        await ada.UpdateJobsCommand.ExecuteAsync(null);
        Assert.Equal("Customer and matching open-job details saved.", ada.StatusMessage);
        var updated = await jobs.GetAsync(new GetJobRequest { OrganizationId = ada.OrganizationId, JobId = job.JobId });
        Assert.Equal("021 555 0199", updated.Data!.Details.Contact.Phone);

        // Contacts: Charles becomes Ada's contact, and Ada shows on his "contact for" list.
        await ada.SetContactAsync(charles.SavedCustomer!, true);
        Assert.Equal(["Charles Babbage"], ada.Contacts.Items.Select(item => item.Details.Name));
        await charles.ContactFor.RefreshAsync();
        Assert.Equal(["Ada Lovelace"], charles.ContactFor.Items.Select(item => item.Details.Name));
        Assert.Contains(ada.History, entry => entry.Heading == "Linked contact Charles Babbage" && entry.RelatedCustomerId == charles.CustomerId);
        var change = Assert.Single(ada.History, entry => entry.Heading == "Customer updated").Changes.Single();
        Assert.Equal(("Phone", "021 555 0123", "021 555 0199"), (change.Field, change.Before, change.After));

        // Archive from the row menu; the open editor follows; restore from the editor.
        await NamesAsync(model.Directory);
        var row = model.Directory.Items.First(item => item.CustomerId == charles.CustomerId);
        Assert.True(model.CanRunRowAction(row, CustomerRowAction.Archive));
        await model.RunRowActionAsync(row, CustomerRowAction.Archive);
        Assert.Equal(string.Empty, model.ErrorMessage);
        Assert.True(charles.IsArchived);
        Assert.Equal(["Ada Lovelace"], await NamesAsync(model.Directory));
        model.Directory.ShowArchiveFilter(1);
        Assert.Equal(["Charles Babbage"], await NamesAsync(model.Directory));
        await charles.ArchiveOrRestoreAsync();
        Assert.False((await ReadAsync(ada.OrganizationId, charles.CustomerId)).IsArchived);
        Assert.Equal(["Customer restored", "Customer archived", "Customer created"], charles.History.Select(entry => entry.Heading));
    }

    [AvaloniaFact]
    public async Task Customer_rules_refuse_a_blank_name_a_bad_email_and_choosing_the_customer_itself_as_its_contact()
    {
        var model = await WorkspaceAsync("Customer Rules");
        var ada = await CreateAsync(model, "Ada Lovelace");
        var archived = await CreateAsync(model, "Old Customer");
        await archived.ArchiveOrRestoreAsync();

        // "Customer name *" is only a label: the server refuses the save and the edits stay.
        CustomerEditorViewModel? draft = null;
        model.EditorRequested += editor => draft = editor;
        model.NewCustomerCommand.Execute(null);
        draft!.Email = "ada@example.com";
        await draft.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Enter a customer name of up to 200 characters.", draft.ErrorMessage);
        draft.Name = "Ada Lovelace";
        draft.Email = "ada at example";
        await draft.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Enter a valid email address, or leave it blank.", draft.ErrorMessage);
        Assert.False(draft.IsSaved);

        // The picker refuses the excluded customer and archived ones; the server refuses a self-link.
        var search = new CustomerSearchViewModel(Session.Get<ICustomersClientService>(), Session.Get<OrganizationSessionStore>()) { IncludeArchived = true };
        var picker = new CustomerPickerWindow(search, "Choose a contact", ada.CustomerId);
        picker.Show();
        await search.RefreshAsync();
        var grid = picker.GetVisualDescendants().OfType<WorkspaceDataGrid>().Single();
        var use = picker.FindControl<Button>("UseCustomer")!;
        foreach (var refused in new[] { ada.CustomerId, archived.CustomerId })
        {
            search.ErrorMessage = string.Empty;
            search.Selected = search.Items.Single(item => item.CustomerId == refused);
            Assert.False(use.IsEnabled);
            grid.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            Assert.Equal("Choose a different active customer.", search.ErrorMessage);
        }
        Assert.True(picker.IsVisible);
        picker.Close();
        await ada.SetContactAsync(ada.SavedCustomer!, true);
        Assert.Equal("Choose a different active customer.", ada.ErrorMessage);
        Assert.Empty(ada.Contacts.Items);
    }

    [AvaloniaFact]
    public async Task Duplicate_customers_merge_with_the_chosen_fields_and_a_customer_archived_meanwhile_stops_the_merge()
    {
        var model = await WorkspaceAsync("Merge Works");
        var kept = await CreateAsync(model, "Ada Lovelace", "ada@example.com", "021 555 0123");
        var duplicate = await CreateAsync(model, "A. Lovelace", "a.lovelace@example.com", mobile: "027 555 0456");
        var customers = Session.Get<ICustomersClientService>();
        var session = Session.Get<OrganizationSessionStore>();

        using (var merge = new CustomerMergeViewModel(customers, session, duplicate.SavedCustomer!, kept.SavedCustomer!))
        {
            merge.SwapCommand.Execute(null);
            Assert.Equal("Ada Lovelace", merge.Kept.Details.Name);
            var mobile = merge.Fields.Single(field => field.Field == CustomerMergeField.Mobile);
            Assert.True(mobile.IsDifferent);
            Assert.False(merge.Fields.Single(field => field.Field == CustomerMergeField.Website).IsDifferent);
            mobile.UseDuplicate = true;
            await merge.ReviewCommand.ExecuteAsync(null);
            Assert.True(merge.HasPreview, merge.ErrorMessage);
            Assert.Equal(("Ada Lovelace", "ada@example.com", "027 555 0456"), (merge.Preview!.Result.Name, merge.Preview.Result.Email, merge.Preview.Result.Mobile));
            CustomerDto? merged = null;
            merge.Merged += customer => merged = customer;
            await merge.ConfirmCommand.ExecuteAsync(null);
            Assert.Equal("027 555 0456", merged?.Details.Mobile);
        }
        var gone = await ReadAsync(kept.OrganizationId, duplicate.CustomerId);
        Assert.True(gone.IsMerged && gone.IsArchived);
        Assert.Equal(kept.CustomerId, gone.MergedIntoCustomerId);
        Assert.Equal(["Ada Lovelace"], await NamesAsync(model.Directory));
        model.Directory.ShowArchiveFilter(1);
        await model.Directory.RefreshAsync();
        Assert.Equal(["A. Lovelace (merged)"], model.Directory.Items.Select(item => item.DisplayName));
        Assert.False(model.CanRunRowAction(model.Directory.Items[0], CustomerRowAction.Restore));
        model.Directory.ShowArchiveFilter(0);

        // A customer archived after the window opened: the review refuses.
        var other = await CreateAsync(model, "Lady Lovelace");
        using var late = new CustomerMergeViewModel(customers, session, (await ReadAsync(kept.OrganizationId, kept.CustomerId)), other.SavedCustomer!);
        await other.ArchiveOrRestoreAsync();
        await late.ReviewCommand.ExecuteAsync(null);
        Assert.Equal("A customer was archived or merged. Close this window and review the customer kept.", late.ErrorMessage);
        Assert.False(late.HasPreview);
    }

    [AvaloniaFact]
    public async Task A_Xero_contacts_csv_is_previewed_then_imported_and_a_second_import_finds_them_existing()
    {
        var model = await WorkspaceAsync("Xero Imports");
        await CreateAsync(model, "Ada Lovelace");
        var preview = await model.ImportXeroAsync(Contacts, true);
        Assert.NotNull(preview);
        Assert.Equal((2, 0), (preview.NewContacts, preview.ExistingContacts));
        Assert.Equal([2, 3], preview.NewRowNumbers);
        Assert.Equal(["Row 4: no contact name, so it was skipped.", "Row 5: Babbage Electrical repeats row 2, so it was skipped."], preview.Review);
        Assert.Equal(["Colour"], preview.IgnoredColumns);
        Assert.Equal(string.Empty, model.TransferMessage);
        Assert.Equal(["Ada Lovelace"], model.Directory.Items.Select(item => item.Details.Name));

        // Only the rows the preview reported as new are imported.
        var result = await model.ImportXeroAsync(Contacts, false, [2]);
        Assert.Equal("Imported 1. Already in JobTracker 0. For review 2.", model.TransferMessage);
        Assert.Equal(["Ada Lovelace", "Babbage Electrical"], model.Directory.Items.Select(item => item.Details.Name));
        var babbage = await ReadAsync(model.Directory.OrganizationId, model.Directory.Items[1].CustomerId);
        Assert.Equal(("office@babbage.example", "09 555 0100", "1 Engine Road, Auckland"), (babbage.Details.Email, babbage.Details.Phone, babbage.Details.Address));
        Assert.Equal("Babbage Electrical", babbage.XeroOrigin?.Name);

        await model.ImportXeroAsync(Contacts, false, [2, 3]);
        Assert.Equal("Imported 1. Already in JobTracker 1. For review 2.", model.TransferMessage);
    }

    [AvaloniaFact]
    public async Task Xero_import_is_refused_by_the_server_for_a_file_over_4_MB_or_with_no_ContactName_column()
    {
        var model = await WorkspaceAsync("Xero Mistakes");
        Assert.Null(await model.ImportXeroAsync("*ContactName\r\n" + new string('a', CustomerLimits.XeroImportBytes + 1), true));
        Assert.Equal("Choose a contacts CSV of up to 4 MB.", model.ErrorMessage);
        Assert.Null(await model.ImportXeroAsync("Name,Email\r\nAda,ada@example.com\r\n", true));
        Assert.Equal("This file is not a Xero contacts CSV. It needs a ContactName column.", model.ErrorMessage);
        Assert.Empty(model.Directory.Items);
    }

    /// <summary>A file as the platform's file picker hands it to the customers view.</summary>
    private static IStorageFile Picked(string path) => (IStorageFile)Activator.CreateInstance(
        typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(path))!;

    private static Task CustomersViewAsync(string method, params object[] arguments) =>
        (Task)typeof(CustomersView).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;

    [AvaloniaFact]
    public async Task The_customers_view_reads_contacts_as_UTF8_up_to_4_MB_and_saves_one_export_file_as_csv_and_several_as_zip()
    {
        var folder = Directory.CreateTempSubdirectory("xero-").FullName;
        async Task<string> Read(byte[] bytes)
        {
            var path = Path.Combine(folder, "Contacts.csv");
            File.WriteAllBytes(path, bytes);
            try { return await (Task<string>)CustomersViewAsync("ReadContactsAsync", Picked(path)); }
            finally { File.Delete(path); }
        }
        Assert.Equal(Contacts, await Read([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(Contacts)]));
        Assert.Equal(CustomerLimits.XeroImportBytes, (await Read(new byte[CustomerLimits.XeroImportBytes])).Length);
        Assert.Equal("Choose a contacts CSV of up to 4 MB.", (await Assert.ThrowsAsync<InvalidDataException>(() => Read(new byte[CustomerLimits.XeroImportBytes + 1]))).Message);
        await Assert.ThrowsAsync<DecoderFallbackException>(() => Read(Encoding.Latin1.GetBytes("*ContactName\r\nCafé Müller\r\n")));

        var csv = Path.Combine(folder, "Xero customers 2025-02-03.csv");
        await CustomersViewAsync("SaveExportAsync", Picked(csv), new XeroContactExportDto { CustomerCount = 1, Files = ["*ContactName\r\nAda Lovelace\r\n"] });
        Assert.Equal("*ContactName\r\nAda Lovelace\r\n", File.ReadAllText(csv));
        Assert.Equal(0xEF, File.ReadAllBytes(csv)[0]);
        var zip = Path.Combine(folder, "Xero customers.zip");
        await CustomersViewAsync("SaveExportAsync", Picked(zip), new XeroContactExportDto { CustomerCount = 2, Files = ["*ContactName\r\nA\r\n", "*ContactName\r\nB\r\n"] });
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(["Xero customers 001.csv", "Xero customers 002.csv"], archive.Entries.Select(entry => entry.FullName));
        Assert.Equal(2, Directory.GetFiles(folder).Length);
        // A folder that cannot be written: the view turns these two kinds into "The export could not be saved...".
        var refused = await Record.ExceptionAsync(() => CustomersViewAsync("SaveExportAsync", Picked("/proc/Xero customers.csv"), new XeroContactExportDto { Files = ["x"] }));
        Assert.True(refused is IOException or UnauthorizedAccessException, refused?.ToString());
    }

    [AvaloniaFact]
    public async Task Customers_export_for_Xero_as_a_csv_that_reads_back_as_existing_contacts()
    {
        var model = await WorkspaceAsync("Xero Exports");
        var ada = await CreateAsync(model, "Ada Lovelace", "ada@example.com", "021 555 0123", address: "12 Queen Street, Auckland");
        var charles = await CreateAsync(model, "Babbage, Charles", "charles@example.com");
        var archived = await CreateAsync(model, "Old Customer");
        await archived.ArchiveOrRestoreAsync();

        var export = await model.ExportXeroAsync(false);
        Assert.NotNull(export);
        Assert.Equal((2, 0), (export.CustomerCount, export.CustomersWithAdditionalPeople));
        var lines = Assert.Single(export.Files).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("*ContactName,AccountNumber,EmailAddress,", lines[0]);
        Assert.StartsWith("Ada Lovelace,,ada@example.com,", lines[1]);
        Assert.Contains(",\"12 Queen Street, Auckland\",", lines[1]);
        Assert.StartsWith("\"Babbage, Charles\",", lines[2]);
        Assert.Equal(3, lines.Length);

        // Read back: every exported customer is already in JobTracker.
        var back = await model.ImportXeroAsync(export.Files[0], true);
        Assert.Equal((0, 2), (back!.NewContacts, back.ExistingContacts));

        // A customer with a linked contact: exporting the extra people splits the file in two.
        await ada.SetContactAsync(charles.SavedCustomer!, true);
        export = await model.ExportXeroAsync(true);
        Assert.Equal((2, 1, 2), (export!.CustomerCount, export.CustomersWithAdditionalPeople, export.Files.Count));
        Assert.Contains("Person1FirstName", export.Files[1].Split("\r\n")[0]);
        Assert.Contains("charles@example.com,Yes", export.Files[1]);
    }
}

/*
 * Drives organization features end to end through the client's own view models and services
 * against the test server, with a fresh sign-up at the start of each test. The helpers build on
 * one another: InviteAsync reads the mailed code back from TestServer, JoinAsync signs the invitee
 * up and redeems that code, and OwnerAndMemberAsync chains them and then signs the owner back in
 * with the organization selected. Most steps that change the organization are followed by
 * SettleAsync, so the reload that a server event starts has finished before the next view model is
 * fetched or checked. Where a view model reloads on its own, UntilAsync polls a condition instead.
 */
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyvaTia.UI.Avalonia.AddressPicker.Models;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Views.Shell;
using JobTracker.Client.Core.Models.Organizations;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Organizations;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Client.Core.ViewModels.Workspace;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Tests.Client.Harness;
using static JobTracker.Tests.Client.Harness.Session;

namespace JobTracker.Tests.Client;

/// <summary>Organizations, members, access, activity and billing through the program's own view models.</summary>
public class OrganizationJobsTests
{
    /// <summary>
    /// Calls Get on every access instead of caching the result, so each assertion reads whatever
    /// store Get returns after the latest sign-in.
    /// </summary>
    private static OrganizationSessionStore Store => Get<OrganizationSessionStore>();

    /// <summary>Creates an organization through the create view and waits out the reload its server event starts.</summary>
    private static async Task CreateAsync(string name)
    {
        var create = Get<CreateOrganizationViewModel>();
        create.OrganizationName = name;
        // The view model's ErrorMessage is the assertion message, so a refused create reports the
        // server's reason.
        Assert.True(await create.CreateAsync(), create.ErrorMessage);
        await SettleAsync();
    }

    private static async Task<OrganizationMembersViewModel> MembersAsync()
    {
        // Settling first lets a reload still pending from an earlier change finish before the page
        // loads its members.
        await SettleAsync();
        var members = Get<OrganizationMembersViewModel>();
        await members.InitializeAsync();
        return members;
    }

    /// <summary>Sends an invitation from the members view ("Invite member") and returns the code mailed to it.</summary>
    private static async Task<string> InviteAsync(OrganizationMembersViewModel members, string email, string? position = null, params string[] groups)
    {
        // The invite form is opened first and its fields are filled afterwards.
        members.BeginInviteCommand.Execute(null);
        members.InviteEmail = email;
        members.InvitePositionTitle = position ?? string.Empty;
        // Only offered groups whose names are in groups are ticked; a name that is not offered is
        // ignored, and with no names no group is selected.
        foreach (var group in members.NewInviteGroups.Where(g => groups.Contains(g.Name))) group.IsSelected = true;
        await members.SendInviteCommand.ExecuteAsync(null);
        // The status text is the success check, so a refused invite fails here instead of at the
        // code lookup below.
        Assert.Equal("Invitation sent.", members.StatusMessage);
        // LatestCode takes the newest code mailed to that address, which is the one just sent.
        return TestServer.LatestCode(email);
    }

    /// <summary>Signs up the invited person, who redeems the code while signed in.</summary>
    private static async Task JoinAsync(string name, string email, string code)
    {
        // The new account is the one signed in when it redeems, and redeeming checks the
        // invitation's address against it, so name and email must be the invitee's.
        await SignUpAsync(name, email);
        var redeem = Get<RedeemInviteViewModel>();
        redeem.Code = code;
        Assert.True(await redeem.RedeemAsync(), redeem.ErrorMessage);
    }

    /// <summary>An owner with an organization and a member who joined it by invitation; the owner is signed in again.</summary>
    private static async Task<(string Owner, string Member, Guid MemberId)> OwnerAndMemberAsync(string organization, params string[] groups)
    {
        await SignUpWithOrganizationAsync("Ada Lovelace", organization);
        // The owner's email is kept so the owner can sign in again once the member has joined.
        var owner = Get<UserSessionStore>().Email;
        await SettleAsync();
        var email = NewEmail("charles");
        // The member is invited as an apprentice with any requested groups, then signs up and
        // redeems, which leaves the member signed in.
        await JoinAsync("Charles Babbage", email, await InviteAsync(await MembersAsync(), email, "Apprentice", groups));
        // Read before switching back, while the member's session is still the current one.
        var memberId = Get<UserSessionStore>().AccountId;
        await SignInAsync(owner);
        // The organization is selected explicitly by name so the owner works in the one just
        // shared.
        Store.Select(Store.Organizations.Single(o => o.Name == organization).OrganizationId);
        await SettleAsync();
        return (owner, email, memberId);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms (about five seconds), then asserts once more with what, so a
    /// timeout names the awaited outcome.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition, string what)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition(), what);
    }

    [AvaloniaFact]
    public async Task Create_organizations_and_switch_between_them()
    {
        await SignUpAsync("Ada Lovelace");
        var create = Get<CreateOrganizationViewModel>();
        // An empty name is refused locally and nothing is created, so the owner still has no
        // organization.
        Assert.False(await create.CreateAsync());
        Assert.Equal("Enter an organisation name.", create.ErrorMessage);
        Assert.True(Store.HasNoOrganizations);

        await CreateAsync("Lovelace Plumbing Ltd");
        // The first organization created becomes the selection, with its creator as owner.
        Assert.Equal("Lovelace Plumbing Ltd", Store.Selected?.Name);
        Assert.True(Store.Selected!.IsOwner);
        await CreateAsync("Babbage Electrical");

        var picker = Get<OrganizationPickerViewModel>();
        Assert.True(await picker.LoadAsync(), picker.ErrorMessage);
        // Both names are sorted before comparing because the order the picker loads them in is not
        // part of the check.
        Assert.Equal(["Babbage Electrical", "Lovelace Plumbing Ltd"], picker.Organizations.Select(o => o.Name).Order());
        // Choosing through the picker is what the workspace reflects below, both in its title and
        // in which choice is marked current.
        picker.Select(picker.Organizations.Single(o => o.Name == "Lovelace Plumbing Ltd").OrganizationId);
        var workspace = Get<WorkspaceViewModel>();
        Assert.Equal("Lovelace Plumbing Ltd", workspace.OrganizationName);
        Assert.Equal("Lovelace Plumbing Ltd", Assert.Single(workspace.Organizations, o => o.IsCurrent).Name);
        // With two owned organizations the workspace offers switching, member viewing and access
        // management together.
        Assert.True(workspace.HasMultipleOrganizations && workspace.CanViewMembers && workspace.CanManageAccess);

        // The sidebar's organisation menu asks for the other one; closing the menu must not lose the choice.
        var shell = new WorkspaceShellView(workspace);
        // A headless window has to host the shell so its visual tree, and the rail rows in it,
        // exist.
        var window = new Window { Content = shell, Width = 1200, Height = 800 };
        window.Show();
        Guid? requested = null;
        // The only subscriber here records the requested id, so the test sees what the shell asks
        // for.
        shell.OrganizationSelectedRequested += id => requested = id;
        // The row with an action flyout is the organization row; the first such row is used.
        var row = shell.GetVisualDescendants().OfType<RailIdentityRow>().First(r => r.ActionFlyout is not null);
        row.ActionFlyout!.ShowAt(row);
        // Running the dispatcher's queued jobs lets the flyout build its content before buttons
        // are searched in it.
        Dispatcher.UIThread.RunJobs();
        ((Control)((Flyout)row.ActionFlyout).Content!).GetVisualDescendants().OfType<Button>()
            .First(b => b.DataContext is WorkspaceOrganizationChoice { IsCurrent: false }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The request may arrive after the click returns, so it is polled for.
        await UntilAsync(() => requested is not null, "the menu should ask for the other organization");
        Assert.Equal(Store.Organizations.Single(o => o.Name == "Babbage Electrical").OrganizationId, requested);
        window.Close();

        // The choice is kept: after signing in again the same organization is selected.
        await SignInAsync(Get<UserSessionStore>().Email);
        // The selection made through the picker, not the menu's request, is what the new sign-in
        // restores.
        Assert.Equal("Lovelace Plumbing Ltd", Store.Selected?.Name);
    }

    [AvaloniaFact]
    public async Task Invite_preview_join_and_manage_invitations()
    {
        await SignUpWithOrganizationAsync("Ada Lovelace", "Lovelace Plumbing Ltd");
        await SettleAsync();
        var access = Get<OrganizationAccessViewModel>();
        // The access page is loaded before a group is created so that the create works on the
        // current settings.
        await access.InitializeAsync();
        Assert.NotEmpty(access.Members);
        access.NewGroupName = "Technicians";
        await access.CreateGroupCommand.ExecuteAsync(null);
        access.NewGroupRuleSelector = "jobs.*";
        // Granting jobs.* to the group lets the later check of jobs.view for the invitee pass
        // through group membership.
        await access.AddGroupAllowRuleCommand.ExecuteAsync(null);
        var members = await MembersAsync();

        // Sending with no email entered is refused with a prompt and no mail.
        await members.SendInviteCommand.ExecuteAsync(null);
        Assert.Equal("Enter the person's email address.", members.ErrorMessage);
        var charles = NewEmail("charles");
        var mary = NewEmail("mary");
        var code = await InviteAsync(members, charles, "Apprentice", "Technicians");
        var maryCode = await InviteAsync(members, mary, "Estimator");
        // Two invitations are outstanding, and only the first carries a permission group.
        Assert.Equal(2, members.Invitations.Count);
        Assert.Equal("Technicians", members.Invitations.Single(i => i.Email == charles).PermissionGroupsDisplay);

        members.SelectedInvitation = members.Invitations.Single(i => i.Email == mary);
        members.BeginEditInvitationCommand.Execute(null);
        // The edit changes only the work phone, which the saved invitation then shows.
        members.SelectedInviteWorkPhone = "09 555 0177";
        await members.SaveInvitationCommand.ExecuteAsync(null);
        Assert.Equal("Invitation updated.", members.StatusMessage);
        Assert.Equal("09 555 0177", members.SelectedInvitation!.WorkPhone);
        await members.ResendInvitationCommand.ExecuteAsync(null);
        Assert.Equal("A fresh invitation was sent.", members.StatusMessage);
        // The resend mails the same address again, so two messages have gone to it.
        Assert.Equal(2, TestServer.Mail(mary).Count);
        // Revoking acts on the selected invitation, so only the other one remains.
        await members.RevokeInvitationCommand.ExecuteAsync(null);
        Assert.Equal("Invitation revoked.", members.StatusMessage);
        Assert.Equal(charles, Assert.Single(members.Invitations).Email);

        // Signed out: the code is previewed, then kept for after the account is made.
        await Get<JobTracker.Client.Core.Services.Auth.Interfaces.IAuthSessionService>().SignOutAsync();
        var preview = Get<JoinOrganizationPreviewViewModel>();
        Assert.False(await preview.PreviewAsync());
        Assert.Equal("Enter the invitation code from your email.", preview.ErrorMessage);
        preview.Code = maryCode;
        // The revoked code is reported as invalid or expired.
        Assert.False(await preview.PreviewAsync());
        Assert.Equal("That invite code is invalid or expired.", preview.ErrorMessage);
        // A hyphen inserted after the fourth character and the code lowercased is still accepted,
        // so the preview tolerates both changes.
        preview.Code = code.Insert(4, "-").ToLowerInvariant();
        Assert.True(await preview.PreviewAsync(), preview.ErrorMessage);
        Assert.Equal("Lovelace Plumbing Ltd", preview.OrganizationName);
        // The masked address keeps the first letter and the domain and hides the rest.
        Assert.Equal("c***@example.com", preview.MaskedEmail);
        // Confirming keeps the code in PendingInviteState so it can be redeemed once an account
        // exists.
        preview.ConfirmAndContinue();
        var pending = Get<PendingInviteState>();
        Assert.True(pending.HasPending);

        // A revoked code, or one sent to another address, is refused with the sign-in hint.
        await SignUpAsync("Mary Somerville", mary);
        var redeem = Get<RedeemInviteViewModel>();
        redeem.Code = pending.Code;
        // The still valid code is redeemed by the other invitee's account, whose address did not
        // receive it, so it is refused.
        Assert.False(await redeem.RedeemAsync());
        Assert.EndsWith("Check that you are signed in with the email address that received it.", redeem.ErrorMessage);

        await SignUpAsync("Charles Babbage", charles);
        redeem = Get<RedeemInviteViewModel>();
        redeem.Code = pending.Code;
        Assert.True(await redeem.RedeemAsync(), redeem.ErrorMessage);
        // Clearing is done by hand here once the code has been used.
        pending.Clear();
        Assert.Equal("Lovelace Plumbing Ltd", Store.Selected?.Name);
        Assert.False(Store.Selected!.IsOwner);
        // jobs.view is granted only through the jobs.* rule of the group picked at invite time.
        Assert.True(Store.Selected.PermissionSnapshot!.Can("jobs.view"));
    }

    [AvaloniaFact]
    public async Task Business_details_addresses_and_logos()
    {
        await SignUpWithOrganizationAsync("Ada Lovelace", "Lovelace Plumbing");
        await SettleAsync();
        var settings = Get<OrganizationSettingsViewModel>();
        // InitializeAsync reports success as a bool, and its ErrorMessage explains a failure.
        Assert.True(await settings.InitializeAsync(), settings.ErrorMessage);
        settings.Name = " ";
        // A name of only whitespace counts as empty.
        Assert.False(await settings.SaveAsync());
        Assert.Equal("Enter an organisation name.", settings.ErrorMessage);

        // The address picker's source asks the server's address routes: search, then resolve the suggestion.
        var picker = new OrganizationAddressPickerDataSource(Get<IOrganizationAddressClientService>(), settings.OrganizationId, AddressLookupPurpose.OrganizationWorkplace);
        // Exactly one suggestion is expected for the full address text; "s1" is the session token
        // passed to both search and resolve.
        var suggestion = Assert.Single(await picker.SearchAsync(new AddressSearchRequest("12 Queen Street, Auckland 1010, New Zealand", "s1", new AddressSearchContext())));
        var selection = await picker.ResolveAsync(suggestion, "s1");
        // The resolved selection is split into street line, locality, postal code and country.
        Assert.Equal(("12 Queen Street", "Auckland", "1010", "New Zealand"), (selection.AddressLine1, selection.Locality, selection.PostalCode, selection.Country));

        settings.Name = "Lovelace Plumbing Ltd";
        settings.ContactEmail = "office@lovelace.example";
        settings.Phone = "09 555 0101";
        // The picker's selection reaches the settings as a DTO through ToDto.
        settings.PhysicalAddress.ApplyLookup(OrganizationAddressPickerDataSource.ToDto(selection));
        settings.PostalAddressSameAsPrimary = true;
        Assert.True(await settings.SaveAsync(), settings.ErrorMessage);
        Assert.Equal("Organisation details updated.", settings.StatusMessage);
        Assert.Equal("Lovelace Plumbing Ltd", Store.Selected?.Name);

        var images = Get<IOrganizationImageClientService>();
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        // Images upload beside unsaved details: the reload the shell runs on the server's events keeps them editable.
        settings.Phone = "09 555 0202";
        var logo = await images.UploadAsync(settings.OrganizationId, new OrganizationImageUpload(png, "image/png", 50, 50, 1), OrganizationImageKind.Identity);
        Assert.True(logo is { Success: true, Version: not null }, logo.Message);
        // Applying the new identity version updates the selected organization in the store too, as
        // the next line checks.
        settings.ApplyLogoImageVersion(logo.Version, OrganizationImageKind.Identity);
        Assert.Equal(logo.Version, Store.Selected?.LogoImageVersion);
        // Uploaded with no kind given, this image is the document logo, which the reset below
        // clears.
        var document = await images.UploadAsync(settings.OrganizationId, new OrganizationImageUpload(png, "image/png", 50, 50, 1));
        Assert.True(document.Success, document.Message);
        // preserveDraft keeps the unsaved edits through the reload, so the phone typed above
        // survives while the page stays editable and not in review.
        Assert.True(await settings.InitializeAsync(preserveDraft: true), settings.ErrorMessage);
        Assert.Equal((false, true, "09 555 0202"), (settings.NeedsReview, settings.CanEdit, settings.Phone));
        Assert.True(await settings.SaveAsync(), settings.ErrorMessage);
        // The document image downloads back byte for byte as uploaded.
        Assert.Equal(png, (await images.DownloadAsync(settings.OrganizationId, document.Version!, thumbnail: false)).Bytes);
        // The reset clears the document logo and leaves the identity logo, as the fresh load below
        // shows.
        Assert.True((await images.ResetAsync(settings.OrganizationId)).Success);

        // A separate view model loads from the server, so these values prove what was saved.
        var reloaded = Get<OrganizationSettingsViewModel>();
        Assert.True(await reloaded.InitializeAsync(), reloaded.ErrorMessage);
        Assert.Equal(("office@lovelace.example", "09 555 0202", true), (reloaded.ContactEmail, reloaded.Phone, reloaded.PostalAddressSameAsPrimary));
        Assert.Contains("12 Queen Street", reloaded.PhysicalAddress.AddressLine);
        Assert.Equal(logo.Version, reloaded.LogoImageVersion);
        Assert.Null(reloaded.DocumentLogoVersion);
    }

    [AvaloniaFact]
    public async Task Edit_and_remove_members_and_leave()
    {
        // Only the member's account id is needed; the emails are discarded.
        var (_, _, charlesId) = await OwnerAndMemberAsync("Lovelace Plumbing Ltd");
        var members = await MembersAsync();
        // The owner is not offered Leave, and neither the owner nor oneself can be removed.
        Assert.False(members.CanLeaveOrganization);
        // The owner row is selected to check that it cannot be removed.
        members.SelectedMember = members.Members.Single(m => m.IsOwner);
        Assert.False(members.CanRemoveSelectedMember);

        members.SelectedMember = members.Members.Single(m => m.AccountId == charlesId);
        members.BeginEditMemberCommand.Execute(null);
        members.MemberPositionTitle = "Senior technician";
        await members.SaveMemberCommand.ExecuteAsync(null);
        Assert.Equal("Member details updated.", members.StatusMessage);
        // The list is refreshed with the saved position title.
        Assert.Equal("Senior technician", members.Members.Single(m => m.AccountId == charlesId).PositionTitle);

        // A third person joins, then is removed.
        var mary = NewEmail("mary");
        // No position or group is given, so the invitation carries neither.
        var code = await InviteAsync(members, mary);
        var owner = Get<UserSessionStore>().Email;
        await JoinAsync("Mary Somerville", mary, code);
        // Joining left the third person signed in, so the owner signs in again before removing
        // them.
        await SignInAsync(owner);
        members = await MembersAsync();
        members.SelectedMember = members.Members.Single(m => m.Email == mary);
        // Removal needs its confirmation step begun before the remove command runs.
        members.BeginRemoveMemberCommand.Execute(null);
        await members.RemoveMemberCommand.ExecuteAsync(null);
        Assert.Equal("Member removed.", members.StatusMessage);
        // The removal changes the organization's context, after which the workspace opens the page afresh.
        members = await MembersAsync();
        // Only the owner and the first member remain.
        Assert.Equal(2, members.Members.Count);

        // The member leaves, and has no organization left.
        await SignInAsync(members.Members.Single(m => m.AccountId == charlesId).Email);
        var own = Get<OrganizationMembersViewModel>();
        // CanLeaveOrganization is read without InitializeAsync, and is true for a member who is
        // not the owner.
        Assert.True(own.CanLeaveOrganization);
        var contextChanged = false;
        own.OrganizationContextChanged += () => contextChanged = true;
        await own.LeaveOrganizationCommand.ExecuteAsync(null);
        // Leaving raises OrganizationContextChanged; the error text explains a failure.
        Assert.True(contextChanged, own.ErrorMessage);
        Assert.True(Store.HasNoOrganizations);
    }

    [AvaloniaFact]
    public async Task Transfer_ownership()
    {
        // The member joins with no permission groups, so after the transfer the former owner keeps
        // only what that gives.
        var (_, _, charlesId) = await OwnerAndMemberAsync("Lovelace Plumbing Ltd");
        var members = await MembersAsync();
        members.SelectedMember = members.Members.Single(m => m.AccountId == charlesId);
        members.BeginTransferOwnershipCommand.Execute(null);
        members.TransferOrganizationName = "Lovelace Plumbing Ltd";
        await members.TransferOwnershipCommand.ExecuteAsync(null);
        // The password is checked before the typed name, so with the name right but no password
        // the password is asked for first.
        Assert.Equal("Enter your current password.", members.ErrorMessage);
        members.TransferCurrentPassword = "Wrong-Password-1";
        await members.TransferOwnershipCommand.ExecuteAsync(null);
        // A wrong password is refused by the server with its own message.
        Assert.Equal("Your current password is not correct.", members.ErrorMessage);
        members.TransferCurrentPassword = Password;
        members.TransferOrganizationName = "lovelace plumbing ltd";
        await members.TransferOwnershipCommand.ExecuteAsync(null);
        // The typed name must match with the same case: the lowercase copy is refused and the
        // message quotes the exact name.
        Assert.Equal("Type Lovelace Plumbing Ltd exactly to confirm the transfer.", members.ErrorMessage);

        members.TransferOrganizationName = "Lovelace Plumbing Ltd";
        await members.TransferOwnershipCommand.ExecuteAsync(null);
        // Success leaves ErrorMessage empty rather than null.
        Assert.Equal(string.Empty, members.ErrorMessage);
        Assert.False(Store.Selected!.IsOwner);
        // Having lost ownership, the former owner can no longer view members.
        Assert.False(Store.Selected.PermissionSnapshot!.Can("organisation.members.view"));
        // The workspace now shows the former owner's role as a plain member.
        Assert.Equal("Member", Get<WorkspaceViewModel>().MembershipDisplay);
    }

    [AvaloniaFact]
    public async Task Permission_groups_and_member_rules()
    {
        var (_, charles, charlesId) = await OwnerAndMemberAsync("Lovelace Plumbing Ltd");
        var access = Get<OrganizationAccessViewModel>();
        await access.InitializeAsync();
        Assert.NotEmpty(access.Members);
        await access.CreateGroupCommand.ExecuteAsync(null);
        // Creating with no name is refused before any request is made.
        Assert.Equal("Enter a name for the permission group.", access.ErrorMessage);
        access.NewGroupName = "Technicians";
        access.NewGroupDescription = "Field staff";
        await access.CreateGroupCommand.ExecuteAsync(null);
        // A newly created group becomes the selected one, so the rule commands below act on it.
        Assert.Equal("Technicians", access.SelectedGroup?.Name);

        access.NewGroupRuleSelector = "jobs..view";
        await access.AddGroupAllowRuleCommand.ExecuteAsync(null);
        // A selector with an empty segment between dots is refused as invalid.
        Assert.Equal("Enter a valid permission key or wildcard.", access.ErrorMessage);
        access.NewGroupRuleSelector = "jobs.*";
        await access.AddGroupAllowRuleCommand.ExecuteAsync(null);
        access.NewGroupRuleSelector = "invoices.*";
        await access.AddGroupDenyRuleCommand.ExecuteAsync(null);
        // One allow rule and one deny rule are now on the group.
        Assert.Equal(2, access.SelectedGroup!.Rules.Count);
        // The member is put into the group directly, and the result is asserted with the error
        // text as message.
        Assert.True(await access.SetGroupMembershipAsync(charlesId, access.SelectedGroup.PermissionGroupId, true), access.ErrorMessage);
        access.SelectedMember = access.Members.Single(m => m.AccountId == charlesId);
        // A rule on the member alone grants customers.view without any group.
        access.NewMemberRuleSelector = "customers.view";
        await access.AddMemberAllowRuleCommand.ExecuteAsync(null);
        Assert.Equal("Access updated.", access.StatusMessage);
        await SettleAsync();

        // Another copy of the page still holds the old revision: its change is refused and it reloads.
        var stale = Get<OrganizationAccessViewModel>();
        await stale.InitializeAsync();
        access.GroupName = "Field technicians";
        // The first copy's rename succeeds and moves the settings to a newer revision.
        await access.SaveGroupCommand.ExecuteAsync(null);
        Assert.Equal("Access updated.", access.StatusMessage);
        await SettleAsync();
        stale.NewGroupName = "Office";
        await stale.CreateGroupCommand.ExecuteAsync(null);
        // The stale copy's create is refused for its old revision and the page reloads itself.
        Assert.Equal("Access settings changed elsewhere. The latest settings were loaded.", stale.ErrorMessage);
        // After that reload the stale copy shows the rename made elsewhere.
        Assert.Contains(stale.Groups, g => g.Name == "Field technicians");

        await SignInAsync(charles);
        var snapshot = Store.Selected!.PermissionSnapshot!;
        // jobs.edit comes from the group's jobs.* rule and customers.view from the member rule.
        Assert.True(snapshot.Can("jobs.edit") && snapshot.Can("customers.view"));
        // invoices.view is blocked by the deny rule, and customers.edit was never granted.
        Assert.False(snapshot.Can("invoices.view") || snapshot.Can("customers.edit"));
    }

    [AvaloniaFact]
    public async Task Activity_with_search_and_people_filters()
    {
        await OwnerAndMemberAsync("Lovelace Plumbing Ltd");
        // A second invitation is sent, so two invitation entries exist to search for.
        await InviteAsync(await MembersAsync(), NewEmail("mary"));
        await SettleAsync();
        var activity = Get<OrganizationActivityViewModel>();
        await activity.InitializeAsync();
        Assert.Equal("Page 1 of 1", activity.PageDisplay);
        Assert.False(activity.CanGoPrevious);
        // The member's own actions appear in the owner's activity with the member's display name.
        Assert.Contains(activity.Entries, e => e.ActorDisplayName == "Charles Babbage");

        activity.Search = "invite";
        // Setting Search starts a reload without a command, so the test polls until it is idle
        // with exactly the two invitation entries.
        await UntilAsync(() => !activity.IsBusy && activity.TotalCount == 2, "the search should leave the two invitations");
        Assert.All(activity.Entries, e => Assert.StartsWith("Invited", e.Description));

        activity.Search = string.Empty;
        // Filtering by the owner's account id must leave only the owner's entries.
        activity.People.Select(Get<UserSessionStore>().AccountId);
        // The people filter also reloads by itself, hence the second wait.
        await UntilAsync(() => !activity.IsBusy && activity.TotalCount > 0, "the people filter should load");
        Assert.All(activity.Entries, e => Assert.Equal("Ada Lovelace", e.ActorDisplayName));
    }

    [AvaloniaFact]
    public async Task Billing_unpaid_grace_then_read_only()
    {
        await SignUpWithOrganizationAsync("Ada Lovelace", "Lovelace Plumbing Ltd");
        await SettleAsync();
        var organizationId = Store.Selected!.OrganizationId;
        var billing = Get<OrganizationBillingViewModel>();
        // A new organization starts overdue, in a grace period with a read-only date.
        await billing.RefreshAsync();
        Assert.StartsWith("Payment overdue · ", billing.Status);
        Assert.StartsWith("Your records become read-only on ", billing.StatusDetail);
        Assert.True(billing.CanSubscribe, billing.Message);
        // With no billing on this server, opening checkout returns null and explains why.
        Assert.Null(await billing.OpenAsync(subscribe: true));
        Assert.Equal("Billing is not available on this server, so checkout cannot be completed.", billing.Message);
        var workspace = Get<WorkspaceViewModel>();
        // The banner is only worked out on request, so it is refreshed before reading
        // InSubscriptionGrace.
        workspace.RefreshSubscriptionBanner();
        Assert.True(workspace.InSubscriptionGrace);

        // Only the server's test route moves the deadline; its push reaches the signed-in client.
        using var http = new HttpClient();
        // A grace deadline one minute in the past ends the grace period at once.
        var moved = await http.PostAsJsonAsync(new Uri(new Uri(TestServer.BaseUrl), $"test/organizations/{organizationId}/grace-deadline"),
            new { GraceUntilUtc = DateTime.UtcNow.AddMinutes(-1) });
        Assert.True(moved.IsSuccessStatusCode);
        // No editable features left on the selected subscription shows the pushed reload has
        // arrived.
        await UntilAsync(() => Store.Selected?.Subscription?.EditableFeatures.Length == 0, "the read-only push should reload the organization");
        // Fresh view models are fetched so the banner and status reflect the reloaded
        // subscription.
        workspace = Get<WorkspaceViewModel>();
        workspace.RefreshSubscriptionBanner();
        Assert.Equal(("Read-only workspace", "Subscribe now"), (workspace.SubscriptionBannerTitle, workspace.SubscriptionBannerAction));
        billing = Get<OrganizationBillingViewModel>();
        await billing.RefreshAsync();
        Assert.Equal("Read-only workspace", billing.Status);

        var customer = await Get<ICustomersClientService>().SaveAsync(new JobTracker.Shared.Commands.Requests.Customers.SaveCustomerAction
        {
            OrganizationId = organizationId, CustomerId = Guid.NewGuid(), OperationId = Guid.NewGuid(), Details = new() { Name = "Hopper Holdings" }
        });
        // The server refuses a write once the workspace is read-only, and the message says why.
        Assert.Equal("This workspace is read-only because it has no active subscription.", customer.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task Permission_snapshot_refuses_a_member_without_the_key_and_not_the_owner()
    {
        var (_, member, _) = await OwnerAndMemberAsync("Lovelace Plumbing Ltd");
        var organizations = Get<IOrganizationsClientService>();
        var workspace = Get<WorkspaceViewModel>();
        // The owner holds every permission, so each workspace area is open.
        Assert.True(workspace.CanViewMembers && workspace.CanInviteMembers && workspace.CanViewJobs && workspace.CanOpenOrganizationSettings);
        var ownerMembers = await MembersAsync();
        // The owner sees both members.
        Assert.True(ownerMembers.CanViewMembers && ownerMembers.Members.Count == 2);

        await SignInAsync(member);
        var organizationId = Store.Selected!.OrganizationId;
        workspace = Get<WorkspaceViewModel>();
        // The member joined with no groups, so every gated workspace area is closed.
        Assert.False(workspace.CanViewMembers || workspace.CanInviteMembers || workspace.CanViewJobs || workspace.CanViewActivity || workspace.CanManageAccess);
        var members = await MembersAsync();
        Assert.False(members.CanViewMembers || members.CanInviteMembers);
        members.InviteEmail = NewEmail("grace");
        // Sending anyway from the page is blocked, and no mail reaches the address.
        await members.SendInviteCommand.ExecuteAsync(null);
        Assert.Empty(TestServer.Mail(members.InviteEmail));
        // The server stays authoritative when a request is sent anyway.
        var invite = await organizations.InviteMemberAsync(organizationId, members.InviteEmail, []);
        Assert.Equal("You do not have permission to do this (organisation.members.invite).", invite.ErrorMessage);
        // Listing members is refused by the server as well.
        Assert.False((await organizations.GetMembersAsync(organizationId)).Success);
        var settings = Get<OrganizationSettingsViewModel>();
        Assert.False(settings.CanView || settings.CanEdit);
        // Settings are neither viewable nor editable, so loading them fails.
        Assert.False(await settings.InitializeAsync());
    }
}

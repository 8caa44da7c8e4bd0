/*
 * Opens each top-level window of the Avalonia client on the headless platform and checks that it
 * renders without logged binding, resource or style problems. The Windows table maps each theory
 * case name to a factory that brings its window up. Signed-out cases sign out and show MainWindow,
 * and signed-in cases sign in through the login view. Editor cases build their view models from
 * services fetched with Get. ShowAsync pumps the UI dispatcher after showing, and UntilAsync waits
 * for the state a case needs. The static Log lets the splash case find the main window it opened,
 * and _organization keeps one signed-up organization that later cases reuse while it stays
 * selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Views.Auth;
using JobTracker.Client.Avalonia.Views.Organizations;
using JobTracker.Client.Avalonia.Views.Shell;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Avalonia.Windows.Customers;
using JobTracker.Client.Avalonia.Windows.Inventory;
using JobTracker.Client.Avalonia.Windows.Invoices;
using JobTracker.Client.Avalonia.Windows.Jobs;
using JobTracker.Client.Avalonia.Windows.Quotes;
using JobTracker.Client.Avalonia.Windows.Releases;
using JobTracker.Client.Core.Services.Auth.Interfaces;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Diagnostics;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.Services.Releases;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Auth;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Client.Core.ViewModels.Releases;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Tests.Client.Harness;
using static JobTracker.Tests.Client.Harness.Session;

namespace JobTracker.Tests.Client;

/// <summary>
/// Each window opens the way the program opens it, with its real view model, lays out, and in doing so logs no
/// binding or property error, looks up no resource key that nothing defines and carries no style class that no
/// style names (WindowLog).
/// </summary>
public class WindowTests
{
    /// <summary>
    /// Organization signed up by OrganizationAsync and kept across cases; it is static because
    /// xUnit creates a new WindowTests instance for each case.
    /// </summary>
    private static Guid? _organization;
    /// <summary>
    /// WindowLog of the running case, assigned in the theory before the factory runs so the static
    /// splash lambda can read the windows it opened.
    /// </summary>
    private static WindowLog? Log;

    /// <summary>
    /// Keys must match the theory's InlineData names; an unknown name throws KeyNotFoundException
    /// at the lookup.
    /// </summary>
    private static readonly Dictionary<string, Func<Task<Window>>> Windows = new()
    {
        // The splash restores no session and hands over to the main window on its sign-in screen.
        ["splash"] = async () =>
        {
            // Signing out first clears any session an earlier case left behind, so the splash has
            // nothing to restore.
            await Get<IAuthSessionService>().SignOutAsync();
            var splash = await ShowAsync(new SplashWindow());
            // The splash hides itself once it hands over; if it never does, the case fails with
            // this message.
            await UntilAsync(() => !splash.IsVisible, "the splash never handed over");
            // Exactly one MainWindow must have opened during this case, as the log recorded it.
            var main = Assert.Single(Log!.Opened.OfType<MainWindow>());
            Assert.NotNull(Find<LoginView>(main));
            return main;
        },
        ["sign-in"] = () => SignedOutAsync(null, typeof(LoginView)),
        ["register"] = () => SignedOutAsync("Create an account", typeof(RegisterView)),
        ["password recovery"] = () => SignedOutAsync("Forgot password?", typeof(ForgotPasswordView)),
        ["workspace"] = () => SignedInAsync(null, typeof(WorkspaceShellView)),
        ["organization settings"] = () => SignedInAsync("Organisation settings", typeof(OrganizationSettingsView)),
        ["members"] = () => SignedInAsync("Members", typeof(OrganizationMembersView)),
        ["job editor"] = async () =>
        {
            // The editors need a selected organization, so one is signed up or reused first; its
            // id is not needed here.
            await OrganizationAsync();
            return await ShowAsync(new JobEditorWindow(NewJob(), Get<IOrganizationAddressClientService>()));
        },
        ["customer editor"] = async () =>
        {
            await OrganizationAsync();
            return await ShowAsync(new CustomerEditorWindow(
                new CustomerEditorViewModel(Get<ICustomersClientService>(), Get<IJobsClientService>(), Get<OrganizationSessionStore>(), () => Task.CompletedTask),
                Get<IOrganizationAddressClientService>(), events: Get<ServerEventsService>()));
        },
        ["quote editor"] = async () =>
        {
            await OrganizationAsync();
            return await ShowAsync(new QuoteEditorWindow(new QuoteEditorViewModel(Get<IQuotesClientService>(), Get<IInventoryClientService>(),
                Get<ICustomersClientService>(), Get<OrganizationSessionStore>(), () => Task.CompletedTask, connection: Get<ConnectionAccessState>())));
        },
        ["invoice editor"] = async () =>
        {
            await OrganizationAsync();
            return await ShowAsync(new InvoiceEditorWindow(new InvoiceEditorViewModel(Get<IInvoicesClientService>(), Get<IInventoryClientService>(),
                Get<ICustomersClientService>(), Get<OrganizationSessionStore>(), Get<ConnectionAccessState>())));
        },
        ["catalogue editor"] = async () =>
        {
            await OrganizationAsync();
            return await ShowAsync(new CatalogueEditorWindow(new CatalogueEditorViewModel(Get<IInventoryClientService>(),
                Get<OrganizationSessionStore>(), () => Task.CompletedTask, new InventorySettingsDto(), connection: Get<ConnectionAccessState>())));
        },
        ["stock movement"] = async () =>
        {
            var organization = await OrganizationAsync();
            // A new catalogue item in the selected organization gives the movement window
            // something to bind to; the window opens for a received movement.
            var item = new CatalogueItemDto { ItemId = Guid.NewGuid(), OrganizationId = organization, Details = new() { Name = "Copper pipe" } };
            return await ShowAsync(new StockMovementWindow(new StockMovementViewModel(Get<IInventoryClientService>(),
                Get<OrganizationSessionStore>(), item, StockMovementKind.Received, _ => Task.CompletedTask, Get<ConnectionAccessState>())));
        },
        // The job card preview of a saved job draws its pages from the organization's job card template.
        ["document preview"] = async () =>
        {
            var organization = await OrganizationAsync();
            var job = NewJob();
            job.Title = "Replace hot water cylinder";
            job.Description = "Old cylinder leaking at the base.";
            job.Date = DateTime.Today.AddDays(1);
            job.AppointmentTime = TimeSpan.FromHours(9);
            // The job is really saved first because the preview is asked for by job id; if IsSaved
            // is false, the editor's error message becomes the failure text.
            await job.SaveCommand.ExecuteAsync(null);
            Assert.True(job.IsSaved, job.ErrorMessage);
            var preview = await ShowAsync(JobCardWindow.Create(organization, [job.JobId]));
            // The wait ends when either an Image page appears or a visible TextBlock with the
            // error class shows, so a load failure does not run out the wait; the next assert then
            // rejects the error case.
            await UntilAsync(() => Find<Image>(preview) is not null || preview.GetVisualDescendants().OfType<TextBlock>()
                .Any(text => text.Classes.Contains("error") && text.IsVisible), "the preview never loaded");
            Assert.NotNull(Find<Image>(preview));
            return preview;
        },
        ["updates"] = () => ShowAsync(new UpdatesWindow(Get<ReleaseUpdatesViewModel>(), Get<ReleaseClient>(), Get<AvaloniaApplicationPaths>())),
        ["support log"] = () => ShowAsync(new SupportLogWindow(Get<SupportLog>())),
        ["about"] = () => ShowAsync(new AboutWindow()),
    };

    [AvaloniaTheory]
    [InlineData("splash")]
    [InlineData("sign-in")]
    [InlineData("register")]
    [InlineData("password recovery")]
    [InlineData("workspace")]
    [InlineData("organization settings")]
    [InlineData("members")]
    [InlineData("job editor")]
    [InlineData("customer editor")]
    [InlineData("quote editor")]
    [InlineData("invoice editor")]
    [InlineData("catalogue editor")]
    [InlineData("stock movement")]
    [InlineData("document preview")]
    [InlineData("updates")]
    [InlineData("support log")]
    [InlineData("about")]
    public async Task A_window_opens_with_its_view_model_and_every_resource_and_style_it_uses(string name)
    {
        // Log is assigned before the factory runs so the factory can read it; the using disposes
        // it even when an assertion fails.
        using var log = Log = new WindowLog();
        var window = await Windows[name]();
        Assert.True(window.IsVisible);
        // Capturing a frame forces a render pass so that problems raised while drawing reach the
        // log; the bitmap, if any, is disposed at once.
        window.CaptureRenderedFrame()?.Dispose();
        log.CheckStyles(window);
        // A window that opens with an AutoCompleteBox drop-down already showing fails the case.
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<AutoCompleteBox>(), box => box.IsDropDownOpen);
        // Check returns every problem found, and they are joined so the failure message lists them
        // all rather than only the first.
        var problems = log.Check(window);
        Assert.True(problems.Count == 0, string.Join("\n", problems));
    }

    /// <summary>
    /// Shows the window, then runs queued dispatcher jobs ten times with 20 ms pauses, about 200 ms
    /// in all, so work started by Show can post its results before the caller inspects the window.
    /// </summary>
    private static async Task<Window> ShowAsync(Window window)
    {
        window.Show();
        for (var i = 0; i < 10; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        return window;
    }


    /// <summary>
    /// Returns the first visual descendant of type T, or null while none is in the tree yet.
    /// </summary>
    private static T? Find<T>(Visual root) where T : Visual => root.GetVisualDescendants().OfType<T>().FirstOrDefault();

    /// <summary>Clicks the visible button showing this text, as a user would, once it shows.</summary>
    private static async Task ClickAsync(Visual root, string text)
    {
        // A button matches on plain string content or on any visible TextBlock inside it, so
        // templated labels also match; hidden or disabled buttons never match.
        Button? Find() => root.GetVisualDescendants().OfType<Button>().FirstOrDefault(button => button.IsEffectivelyVisible && button.IsEffectivelyEnabled
            && (button.Content as string == text || button.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == text)));
        await UntilAsync(() => Find() is not null, $"no button '{text}'");
        // Raising the Click routed event directly invokes its handlers without simulated pointer
        // input.
        Find()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>The main window signed out, on its sign-in screen or on the one this button leads to.</summary>
    private static async Task<Window> SignedOutAsync(string? button, Type view)
    {
        // Signing out first makes MainWindow open on its sign-in screen whatever earlier cases
        // left behind.
        await Get<IAuthSessionService>().SignOutAsync();
        var main = await ShowAsync(new MainWindow());
        // A null button means the sign-in screen itself is the target.
        if (button is not null) await ClickAsync(main, button);
        // Waits until any visual descendant is an instance of the requested view type.
        await UntilAsync(() => main.GetVisualDescendants().Any(view.IsInstanceOfType), $"{view.Name} never showed");
        return main;
    }

    /// <summary>The main window signed in through its sign-in screen by an account with an organization, on the workspace or the page this button opens.</summary>
    private static async Task<Window> SignedInAsync(string? button, Type view)
    {
        // An account with an organization must exist first; its email comes from the user session,
        // and the password is the harness's shared Password.
        await OrganizationAsync();
        var email = Get<UserSessionStore>().Email;
        // Signing out and back in through the LoginView runs the real sign-in path instead of
        // reusing the session left by sign-up.
        await Get<IAuthSessionService>().SignOutAsync();
        var main = await ShowAsync(new MainWindow());
        // The login view's DataContext is its LoginViewModel, and setting its properties replaces
        // typing into the boxes.
        var login = (LoginViewModel)Find<LoginView>(main)!.DataContext!;
        login.Email = email;
        login.Password = Password;
        await ClickAsync(main, "Sign in");
        await UntilAsync(() => Find<WorkspaceShellView>(main) is not null, "the workspace never showed");
        if (button is not null) await ClickAsync(main, button);
        await UntilAsync(() => main.GetVisualDescendants().Any(view.IsInstanceOfType), $"{view.Name} never showed");
        return main;
    }

    /// <summary>Signs up an owner with an organization unless one is still selected from an earlier case.</summary>
    private static async Task<Guid> OrganizationAsync()
    {
        var session = Get<OrganizationSessionStore>();
        // Signs up again when nothing is cached yet or when another case left a different
        // organization, or none, selected.
        if (_organization is null || session.Selected?.OrganizationId != _organization)
            _organization = (await SignUpWithOrganizationAsync("Grace Hopper", "Hopper Compilers")).Selected!.OrganizationId;
        return _organization.Value;
    }

    /// <summary>
    /// Builds a new, unsaved job editor on the selected organization with a save callback that does
    /// nothing.
    /// </summary>
    private static JobEditorViewModel NewJob() => new(Get<IJobsClientService>(), Get<OrganizationSessionStore>(), () => Task.CompletedTask,
        customers: Get<ICustomersClientService>());
}

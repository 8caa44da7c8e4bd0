using Avalonia.Threading;
using JobTracker.Client.Avalonia;
using JobTracker.Client.Core.Services.Auth.Interfaces;
using JobTracker.Client.Core.Services.Organizations;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Auth;
using JobTracker.Client.Core.ViewModels.Organizations;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Tests.Client.Harness;

/// <summary>Drives the program's own composition (AppBootstrapper.Services) the way its screens do.</summary>
public static class Session
{
    public const string Password = "Analytical-Engine-1843";

    public static T Get<T>() where T : notnull => AppBootstrapper.Services.GetRequiredService<T>();

    /// <summary>A unique address for this test run.</summary>
    public static string NewEmail(string name) => $"{name}.{Guid.NewGuid():N}@example.com";

    /// <summary>Signs out whoever is signed in, registers a new account, verifies it with the mailed code and is signed in.</summary>
    public static async Task<string> SignUpAsync(string displayName, string? email = null)
    {
        await Get<IAuthSessionService>().SignOutAsync();
        email ??= NewEmail(displayName.Split(' ')[0].ToLowerInvariant());
        var register = Get<RegisterViewModel>();
        register.DisplayName = displayName;
        register.Email = email;
        register.Password = register.ConfirmPassword = Password;
        Assert.True(await register.RegisterAsync(), register.ErrorMessage);
        register.EmailVerification.Code = TestServer.LatestCode(email);
        Assert.True(await register.EmailVerification.VerifyAsync(), register.EmailVerification.ErrorMessage);
        return email;
    }

    /// <summary>Signs out whoever is signed in and signs in to an existing account with <see cref="Password"/>.</summary>
    public static async Task SignInAsync(string email)
    {
        await Get<IAuthSessionService>().SignOutAsync();
        var login = Get<LoginViewModel>();
        login.Email = email;
        login.Password = Password;
        Assert.True(await login.LoginAsync(), login.ErrorMessage);
    }

    /// <summary>Signs up and creates an organization, which becomes the selected one.</summary>
    public static async Task<OrganizationSessionStore> SignUpWithOrganizationAsync(string displayName, string organizationName)
    {
        await SignUpAsync(displayName);
        var create = Get<CreateOrganizationViewModel>();
        create.OrganizationName = organizationName;
        Assert.True(await create.CreateAsync(), create.ErrorMessage);
        await SettleAsync();
        return Get<OrganizationSessionStore>();
    }

    /// <summary>
    /// Waits out the organization list reload that a server event (ORGANIZATION_CONTEXT_CHANGED_EVENT) starts: a page
    /// drops the replies that arrive during that reload.
    /// </summary>
    public static async Task SettleAsync()
    {
        await Task.Delay(150);
        await Get<OrganizationContextSubscriptionService>().RefreshAsync();
    }

    /// <summary>Runs the UI thread's jobs until the condition holds, failing after 15 seconds.</summary>
    public static async Task UntilAsync(Func<bool> condition, string failure)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 15000, failure);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}

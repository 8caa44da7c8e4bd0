/*
 * Signs up a new account with an organization and checks that the organization session ends up
 * with that organization selected.
 */
using Avalonia.Headless.XUnit;
using JobTracker.Client.Core.State;
using JobTracker.Tests.Client.Harness;

namespace JobTracker.Tests.Client;

public class SmokeTests
{
    [AvaloniaFact]
    public async Task A_new_account_creates_an_organization_and_selects_it()
    {
        var session = await Session.SignUpWithOrganizationAsync("Ada Lovelace", "Analytical Engines");
        Assert.Equal("Analytical Engines", session.Selected?.Name);
    }
}

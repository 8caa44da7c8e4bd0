/*
 * Checks that a settings save whose outcome is unknown, because the request failed in transit,
 * blocks saving until a refresh shows the server still holds the old revision.
 */
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.DTOs.Inventory;
using TELRATRONet.Base.Shared.Commands.Responses;
using static Core.Tests.Server;

namespace Core.Tests;

public sealed class InventorySettingsTests
{
    [Fact]
    public async Task A_save_that_was_not_confirmed_blocks_saving_until_a_refresh_finds_the_stored_revision_unchanged()
    {
        var stored = new InventorySettingsDto { Revision = 1 };
        // The fake answers every settings read with revision 1 and fails every save with a
        // transport exception, so no save's outcome is ever known.
        var inventory = Fake<IInventoryClientService>.Create()
            .On<GetInventorySettingsRequest, InventorySettingsDto>(nameof(IInventoryClientService.GetSettingsAsync), _ => Ok(stored))
            .On(nameof(IInventoryClientService.SaveSettingsAsync),
                _ => Task.FromException<CommandResponse<InventorySettingsDto>>(new HttpRequestException("The connection dropped.")));
        var settings = new InventorySettingsViewModel(inventory.Service, await Session("inventory.view", "inventory.settings"));
        await settings.RefreshAsync();

        settings.TaxLabel = "VAT";
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal("The save could not be confirmed. Reconnect and review the saved settings.", settings.ErrorMessage);
        // CanSave stays false because the save may or may not have reached the server.
        Assert.False(settings.CanSave);

        // The server still holds revision 1, so the save never happened and the edit may be sent again.
        await settings.RefreshAsync();
        // The local TaxLabel edit is kept rather than overwritten by the stored settings.
        Assert.Equal("VAT", settings.TaxLabel);
        Assert.True(settings.CanSave);
    }
}

/*
 * Code-behind for a user control that passes address setup and existing-address acceptance on to
 * its ContactSection and TimingSection child controls.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.ViewModels.Jobs;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobEditorView : UserControl
{
    public JobEditorView()
    {
        InitializeComponent();
    }

    public void ConfigureAddresses(
        JobEditorViewModel editor,
        IOrganizationAddressClientService addresses)
    {
        // Both sections get the editor's OrganizationId and the same address service.
        ContactSection.ConfigureAddresses(
            editor.OrganizationId,
            addresses);
        TimingSection.ConfigureAddresses(
            editor.OrganizationId,
            addresses);
    }

    public void AcceptExistingAddress()
    {
        // Contact section goes first, then timing.
        ContactSection.AcceptExistingAddress();
        TimingSection.AcceptExistingAddress();
    }
}

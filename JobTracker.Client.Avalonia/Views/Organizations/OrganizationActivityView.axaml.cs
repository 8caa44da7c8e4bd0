/*
 * Builds the activity view around a given view model: wires the activity grid to the grid
 * settings, routes grid errors to the view model's error message and grid sorting to its SetSort
 * method.
 */
using Avalonia.Controls;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Organizations;

namespace JobTracker.Client.Avalonia.Views.Organizations;

public partial class OrganizationActivityView : UserControl
{
	public OrganizationActivityView()
	{
		InitializeComponent();
	}

	public OrganizationActivityView(OrganizationActivityViewModel viewModel, DirectoryGridSettings layouts) : this()
	{
		DataContext = viewModel;
		PersonalDirectoryGrid.Configure(
			ActivityGrid,
			JobTracker.Shared.DTOs.Accounts.DirectoryGridKind.Activity,
			layouts,
			error => viewModel.ErrorMessage = error,
			viewModel.SetSort);

		// Loading starts only after the Loaded event, not in the constructor; the parameterless
		// constructor never triggers it.
		Loaded += async (_, _) => await viewModel.InitializeAsync();
	}
}

/*
 * Hosts a recipient entry and routes its customer and contact suggestion lookups and selections to
 * the sales document editor view model found in DataContext. It also passes address lookup setup
 * and address acceptance straight through to that entry.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Avalonia.Controls;

public partial class SalesDocumentForm : UserControl
{
	public static readonly StyledProperty<Control?> LineSummaryProperty =
		AvaloniaProperty.Register<SalesDocumentForm, Control?>(nameof(LineSummary));

	public Control? LineSummary
	{
		get => GetValue(LineSummaryProperty);
		set => SetValue(LineSummaryProperty, value);
	}

	public SalesDocumentForm()
	{
		InitializeComponent();
		// The delegates read DataContext on every call instead of capturing it at construction, so
		// a view model assigned later still answers. Any other DataContext yields an empty
		// suggestion list.
		RecipientEntry.SuggestCustomers = async (text, token) =>
			DataContext is JobTracker.Client.Core.ViewModels.Documents.SalesDocumentEditorViewModel viewModel
				? await viewModel.SuggestCustomersAsync(text, token)
				: Array.Empty<object>();
		RecipientEntry.SuggestContacts = async (text, token) =>
			DataContext is JobTracker.Client.Core.ViewModels.Documents.SalesDocumentEditorViewModel viewModel
				? await viewModel.SuggestContactsAsync(text, token)
				: Array.Empty<object>();
		// Selections made while DataContext is not the editor view model are ignored.
		RecipientEntry.ContactSelected += contact =>
		{
			if (DataContext is JobTracker.Client.Core.ViewModels.Documents.SalesDocumentEditorViewModel viewModel)
				viewModel.SelectContactSuggestion(contact);
		};
		RecipientEntry.CustomerSelected += customer =>
		{
			if (DataContext is JobTracker.Client.Core.ViewModels.Documents.SalesDocumentEditorViewModel viewModel)
			{
				// The customer is applied to the view model first, and only then does the entry
				// accept its existing address.
				viewModel.SelectCustomerSuggestion(customer);
				RecipientEntry.AcceptExistingAddress();
			}
		};
	}

	/// <summary>
	/// Wires org-scoped address lookup into the embedded customer section.
	/// </summary>
	public void ConfigureAddresses(Guid org, JobTracker.Client.Core.Services.Organizations.Interfaces.IOrganizationAddressClientService addresses, AddressLookupPurpose purpose)
	{
		// Forwards all three arguments unchanged to the recipient entry.
		RecipientEntry.ConfigureAddresses(org, addresses, purpose);
	}

	public void AcceptExistingAddress()
	{
		RecipientEntry.AcceptExistingAddress();
	}
}

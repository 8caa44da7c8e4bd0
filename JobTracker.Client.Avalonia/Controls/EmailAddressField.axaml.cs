/*
 * Provides the code-behind for an email field whose read-only ShowLink flag is recomputed whenever
 * Address or IsEditing changes, so the view can switch between editing the address and showing it
 * as a link. Address binds two-way by default, so edits reach the bound source without the binding
 * naming a mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace JobTracker.Client.Avalonia.Controls;

public partial class EmailAddressField : UserControl
{
	public static readonly StyledProperty<string> AddressProperty = AvaloniaProperty.Register<EmailAddressField, string>("Address", defaultBindingMode: BindingMode.TwoWay);

	public static readonly StyledProperty<bool> IsEditingProperty = AvaloniaProperty.Register<EmailAddressField, bool>("IsEditing");

	public static readonly StyledProperty<bool> IsEditableProperty = AvaloniaProperty.Register<EmailAddressField, bool>("IsEditable");

	/// <summary>
	/// A direct property with only a getter, so ShowLink can't be set from outside; its value lives
	/// in _showLink.
	/// </summary>
	public static readonly DirectProperty<EmailAddressField, bool> ShowLinkProperty = AvaloniaProperty.RegisterDirect<EmailAddressField, bool>("ShowLink", (EmailAddressField field) => field.ShowLink);

	private bool _showLink;

	public string Address
	{
		get
		{
			return GetValue(AddressProperty);
		}
		set
		{
			SetValue(AddressProperty, value);
		}
	}

	public bool IsEditing
	{
		get
		{
			return GetValue(IsEditingProperty);
		}
		set
		{
			SetValue(IsEditingProperty, value);
		}
	}

	public bool IsEditable
	{
		get
		{
			return GetValue(IsEditableProperty);
		}
		set
		{
			SetValue(IsEditableProperty, value);
		}
	}

	public bool ShowLink => _showLink;

	public EmailAddressField()
	{
		InitializeComponent();
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// ShowLink depends on these two properties only, so a change to IsEditable does not
		// recompute it.
		if (change.Property == AddressProperty || change.Property == IsEditingProperty)
		{
			// True only while not editing and when EmailShortcut.CreateUri returns a URI for the
			// address; SetAndRaise raises a change only when the value differs.
			SetAndRaise(ShowLinkProperty, ref _showLink, !IsEditing && JobTracker.Client.Avalonia.Services.Desktop.EmailShortcut.CreateUri(Address) != null);
		}
	}
}

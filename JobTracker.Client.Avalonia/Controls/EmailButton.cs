/*
 * Defines a compact button that shows an email address as underlined, trimmed text and opens it
 * through EmailShortcut when clicked. Each Address change rebuilds the content, automation name
 * and tooltip, and enables the button only when EmailShortcut.CreateUri returns a URI for that
 * address.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;

namespace JobTracker.Client.Avalonia.Controls;

public sealed class EmailButton : Button
{
	public static readonly StyledProperty<string> AddressProperty = AvaloniaProperty.Register<EmailButton, string>("Address");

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

	/// <summary>
	/// Reuses the stock Button theme, since styles would otherwise be looked up under EmailButton.
	/// </summary>
	protected override Type StyleKeyOverride => typeof(Button);

	public EmailButton()
	{
		base.Padding = new Thickness(5.0, 0.0);
		base.MinHeight = 0.0;
		base.FontSize = 11.0;
		// Stays disabled until Address changes to a value that CreateUri accepts.
		base.IsEnabled = false;
		ConnectionGuard.SetAllowOffline(this, value: true);
		AutomationProperties.SetName(this, "Open email app");
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property != AddressProperty)
		{
			return;
		}
		// Content is replaced with a new TextBlock on every Address change.
		base.Content = new TextBlock
		{
			Text = Address,
			TextDecorations = TextDecorations.Underline,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		AutomationProperties.SetName(this, "Email " + Address);
		base.IsEnabled = EmailShortcut.CreateUri(Address) != null;
		ToolTip.SetTip(this, base.IsEnabled ? ("Email " + Address) : "Enter a valid email address");
	}

	protected override async void OnClick()
	{
		// The base call comes first, so Click handlers and any bound command run before the email
		// app is opened.
		base.OnClick();
		await EmailShortcut.OpenAsync(this, Address);
	}
}

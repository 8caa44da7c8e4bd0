/*
 * Lets the user drag to set the height of the nearest enclosing TextBox. A left press captures the
 * pointer and records the start height and the start Y offset. Moves apply the offset to that
 * height. Releasing capture ends the drag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace JobTracker.Client.Avalonia.Controls;

/// <summary>
/// Vertical resize handle for multiline text boxes. TextBox has no per-instance
/// resize policy; this grip, placed inside the text box, keeps the feature opt-in.
/// </summary>
public sealed class TextBoxResizeGrip : Border
{
	private TextBox? _field;
	private double _startY;
	private double _startHeight;

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		// A drag already in progress, or any button other than the left one, starts nothing.
		if(_field is not null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			return;
		if(this.FindAncestorOfType<TextBox>() is not { } field)
			return;

		_field = field;
		// The Y position is measured relative to the field, and the field's top stays fixed while
		// it grows.
		_startY = e.GetPosition(field).Y;
		_startHeight = field.Bounds.Height;
		e.Pointer.Capture(this);
		e.Handled = true;
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		if(_field is not { } field || !ReferenceEquals(e.Pointer.Captured, this))
			return;

		// For example, a start height of 100 and a pointer moved 40 down gives 140.
		double height = _startHeight + e.GetPosition(field).Y - _startY;
		// Math.Clamp throws if its minimum is above its maximum, so the upper bound is raised to
		// at least MinHeight.
		field.Height = Math.Clamp(height, field.MinHeight, Math.Max(field.MinHeight, field.MaxHeight));
		e.Handled = true;
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		if(!ReferenceEquals(e.Pointer.Captured, this) ||
			e.InitialPressMouseButton != global::Avalonia.Input.MouseButton.Left)
			return;
		// Releasing capture raises OnPointerCaptureLost, which ends the drag.
		e.Pointer.Capture(null);
		e.Handled = true;
	}

	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
	{
		base.OnPointerCaptureLost(e);
		// Clearing this lets the next press start a new drag, including when capture is lost for
		// other reasons.
		_field = null;
	}
}

/*
 * Provides a hidden, zero-size text block that registers with its window's WindowFeedback while it
 * is in the visual tree. Changes to its text or IsActive call Refresh on that feedback.
 * ShouldPublish counts the message only while it is active and its visual parent is effectively
 * visible.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace JobTracker.Client.Avalonia.Controls;

public sealed class FeedbackMessage : TextBlock
{
	public static readonly StyledProperty<bool> IsActiveProperty = AvaloniaProperty.Register<FeedbackMessage, bool>("IsActive", defaultValue: true);

	private WindowFeedback? _feedback;

	public bool IsActive
	{
		get
		{
			return GetValue(IsActiveProperty);
		}
		set
		{
			SetValue(IsActiveProperty, value);
		}
	}

	internal bool ShouldPublish
	{
		get
		{
			if (IsActive)
			{
				// A message with no visual parent never publishes.
				return this.GetVisualParent()?.IsEffectivelyVisible ?? false;
			}
			return false;
		}
	}

	protected override Type StyleKeyOverride => typeof(TextBlock);

	public FeedbackMessage()
	{
		base.IsVisible = false;
		base.IsHitTestVisible = false;
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// Only a Window registers. Under any other top level _feedback stays null, so Refresh and
		// Remove are skipped.
		if (TopLevel.GetTopLevel(this) is Window window)
		{
			_feedback = WindowFeedback.For(window);
			_feedback.Add(this);
		}
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		// Removal comes before the base detach, and clearing the field stops a later property
		// change from refreshing a window this control has left.
		_feedback?.Remove(this);
		_feedback = null;
		base.OnDetachedFromVisualTree(e);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == TextBlock.TextProperty || change.Property == IsActiveProperty)
		{
			_feedback?.Refresh();
		}
	}

	/// <summary>
	/// Always measures as zero size, so the control takes no layout space even if it becomes
	/// visible.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize)
	{
		return default(Size);
	}
}

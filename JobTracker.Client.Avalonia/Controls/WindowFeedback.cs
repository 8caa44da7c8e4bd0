/*
 * Keeps one feedback summary per window. Refresh reduces its publishable, non-blank messages to a
 * single text plus error and success flags. It runs after each add or remove and after every
 * layout pass of the window.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using System;

namespace JobTracker.Client.Avalonia.Controls;

public sealed class WindowFeedback : INotifyPropertyChanged
{
    private readonly List<FeedbackMessage> _messages = new();
    /// <summary>
    /// Entries do not keep the window alive, so each summary goes away with its window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowFeedback> Instances = new();

    public string Text { get; private set; } = string.Empty;
    public bool IsError { get; private set; }
    public bool IsSuccess { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public static WindowFeedback For(Window window)
    {
        return Instances.GetValue(window, owner =>
        {
            var feedback = new WindowFeedback();
            owner.LayoutUpdated += (_, _) => feedback.Refresh();
            return feedback;
        });
    }

    internal void Add(FeedbackMessage message)
    {
        _messages.Add(message);
        Refresh();
    }

    internal void Remove(FeedbackMessage message)
    {
        _messages.Remove(message);
        Refresh();
    }

    internal void Refresh()
    {
        var visible = _messages
            .Where(message => message.ShouldPublish && !string.IsNullOrWhiteSpace(message.Text))
            .ToArray();

        var errors = visible.Where(message => message.Classes.Contains("error")).ToArray();
        var successes = visible.Where(message => message.Classes.Contains("success")).ToArray();
        // Errors outrank successes, which outrank the rest: one error and two successes yield only
        // the error text, with IsError true and IsSuccess false.
        var selected = errors.Length > 0 ? errors : successes.Length > 0 ? successes : visible;
        var text = string.Join(" · ", selected.Select(message => message.Text.Trim()).Distinct());
        var isError = errors.Length > 0;
        var isSuccess = !isError && successes.Length > 0;

        // Returning early when nothing changed stops the refresh on every layout pass from raising
        // an event each time.
        if (text == Text && isError == IsError && isSuccess == IsSuccess)
            return;

        Text = text;
        IsError = isError;
        IsSuccess = isSuccess;
        // A null property name tells listeners that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}

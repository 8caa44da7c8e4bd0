/*
 * Undoes any edit in a text box bound to a DiscountEntryViewModel by restoring the entry's Text,
 * so typed characters never stick. Entry and InputLabel (default "Discount") are styled properties
 * for binding.
 */
using System;
using Avalonia.Controls;
using JobTracker.Client.Core.ViewModels.Documents;

namespace JobTracker.Client.Avalonia.Controls;

public partial class DiscountEditor : UserControl
{
    public static readonly global::Avalonia.StyledProperty<DiscountEntryViewModel?> EntryProperty =
        global::Avalonia.AvaloniaProperty.Register<DiscountEditor, DiscountEntryViewModel?>(nameof(Entry));

    public static readonly global::Avalonia.StyledProperty<string?> InputLabelProperty =
        global::Avalonia.AvaloniaProperty.Register<DiscountEditor, string?>(nameof(InputLabel), "Discount");

    public DiscountEditor()
    {
        InitializeComponent();
    }

    public DiscountEntryViewModel? Entry
    {
        get => GetValue(EntryProperty);
        set => SetValue(EntryProperty, value);
    }

    public string? InputLabel
    {
        get => GetValue(InputLabelProperty);
        set => SetValue(InputLabelProperty, value);
    }

    private void OnAmountTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Returning when the text already matches also stops the reset below from re-entering this
        // handler in a loop.
        if (sender is not TextBox { DataContext: DiscountEntryViewModel entry } textBox ||
            textBox.Text is not { } text ||
            text == entry.Text)
        {
            return;
        }

        var baseText = entry.Text;
        var insertion = text.IndexOf(baseText, StringComparison.Ordinal);
        // Keeps the caret at the same spot in the restored text. With Text "10", typing 5 at the
        // start gives "510" with caret 1, insertion 1, so the caret goes to 0. If Text is no
        // longer found, the caret goes to the end.
        var caretIndex = insertion < 0 ? baseText.Length : Math.Clamp(textBox.CaretIndex - insertion, 0, baseText.Length);
        // SetCurrentValue changes the shown text without replacing the TextBox's binding.
        textBox.SetCurrentValue(TextBox.TextProperty, baseText);
        textBox.CaretIndex = caretIndex;
    }
}

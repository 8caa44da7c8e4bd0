/*
 * Turns a document's save options into a single Chosen event carrying a DocumentSaveChoice. Three
 * flags and a label decide what the main button says and which of its four menu items show. The
 * constructor builds the menu and wires each click. Update re-applies the flags whenever any of
 * them changes. For its action, the main button prefers delivery, then issue, then plain save.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace JobTracker.Client.Avalonia.Controls;

public sealed class DocumentSaveButton : SplitButton
{
    public static readonly StyledProperty<string> SaveLabelProperty =
        AvaloniaProperty.Register<DocumentSaveButton, string>(nameof(SaveLabel), "Save");
    /// <summary>
    /// CanSaveOnly defaults to true, so a new button is enabled and reads "Save"; the other two
    /// flags default to false.
    /// </summary>
    public static readonly StyledProperty<bool> CanSaveOnlyProperty =
        AvaloniaProperty.Register<DocumentSaveButton, bool>(nameof(CanSaveOnly), true);
    public static readonly StyledProperty<bool> CanDeliverProperty =
        AvaloniaProperty.Register<DocumentSaveButton, bool>(nameof(CanDeliver));
    public static readonly StyledProperty<bool> CanIssueOnlyProperty =
        AvaloniaProperty.Register<DocumentSaveButton, bool>(nameof(CanIssueOnly));
    public bool CanIssueOnly { get => GetValue(CanIssueOnlyProperty); set => SetValue(CanIssueOnlyProperty, value); }
    public string SaveLabel { get => GetValue(SaveLabelProperty); set => SetValue(SaveLabelProperty, value); }
    public bool CanSaveOnly { get => GetValue(CanSaveOnlyProperty); set => SetValue(CanSaveOnlyProperty, value); }
    public bool CanDeliver { get => GetValue(CanDeliverProperty); set => SetValue(CanDeliverProperty, value); }
    public event Action<DocumentSaveChoice>? Chosen;
    /// <summary>
    /// Reuses the SplitButton theme, so the derived type gets the stock split button template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(SplitButton);
    /// <summary>
    /// On Windows the print item offers printing; on other systems it offers PDF export.
    /// </summary>
    public static string PrintLabel => OperatingSystem.IsWindows() ? "Save and print" : "Save as PDF";
    public DocumentSaveButton()
    {
        _issue = new MenuItem { Header = "Save and issue" };
        _save = new MenuItem(); _email = new MenuItem { Header = "Save and email" };
        _print = new MenuItem { Header = PrintLabel };
        Classes.Add("primary");
        Flyout = new MenuFlyout { Items = { _email, _print, _issue, _save } };
        // Follows the same priority as the content set in Update: with CanDeliver false and
        // CanIssueOnly true, the main area raises Issue under the "Save and issue" label.
        Click += (_, _) => Chosen?.Invoke(CanDeliver ? DocumentSaveChoice.Deliver : CanIssueOnly ? DocumentSaveChoice.Issue : DocumentSaveChoice.Save);
        _issue.Click += (_, _) => Chosen?.Invoke(DocumentSaveChoice.Issue);
        _save.Click += (_, _) => Chosen?.Invoke(DocumentSaveChoice.Save);
        _email.Click += (_, _) => Chosen?.Invoke(DocumentSaveChoice.Email);
        _print.Click += (_, _) => Chosen?.Invoke(DocumentSaveChoice.Print);
        // Applies the default flag values now, because OnPropertyChanged reacts only to later
        // changes.
        Update();
    }
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    { base.OnPropertyChanged(change); if (change.Property == CanSaveOnlyProperty || change.Property == CanDeliverProperty || change.Property == SaveLabelProperty || change.Property == CanIssueOnlyProperty) Update(); }
    void Update()
    {
        Content = CanDeliver ? "Save and email" : CanIssueOnly ? "Save and issue" : SaveLabel;
        // With CanDeliver and CanIssueOnly both true, the issue item hides and the main button
        // delivers, so Issue cannot be chosen.
        _issue.IsVisible = CanIssueOnly && !CanDeliver; _save.Header = SaveLabel; _save.IsVisible = CanSaveOnly;
        _email.IsVisible = _print.IsVisible = CanDeliver;
        // With all three flags false, the whole button and its flyout are disabled; SaveLabel
        // alone never enables it.
        IsEnabled = CanSaveOnly || CanDeliver || CanIssueOnly;
    }
    private readonly MenuItem _issue;
    private readonly MenuItem _save;
    private readonly MenuItem _email;
    private readonly MenuItem _print;
}

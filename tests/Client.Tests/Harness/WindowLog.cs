using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Logging;
using Avalonia.Styling;
using Avalonia.VisualTree;
using JobTracker.Client.Avalonia.Windows;

namespace JobTracker.Tests.Client.Harness;

/// <summary>
/// While alive, collects what goes wrong as windows open: Avalonia's Warning+ log events (Logger.Sink) from the
/// binding, property, visual and control areas; resource keys looked up and found nowhere (Avalonia 11 logs no
/// DynamicResource miss, so its "Avalonia.FindingResource" diagnostics are watched); and, through CheckStyles,
/// style classes no selector names. Every window opened meanwhile is closed on Dispose.
/// </summary>
public sealed partial class WindowLog : ILogSink, IDisposable
{
    private static readonly string[] Areas = [LogArea.Binding, LogArea.Property, LogArea.Visual, LogArea.Control];
    private readonly ILogSink? _previous = Logger.Sink;
    private readonly ActivityListener _listener;
    private readonly IDisposable _opened;
    private readonly HashSet<string> _looked = [], _found = [];
    private readonly List<(string Message, Func<bool> Holds)> _problems = [];

    public List<Window> Opened { get; } = [];

    public WindowLog()
    {
        AppContext.SetSwitch("Avalonia.Diagnostics.Diagnostic.IsEnabled", true);
        Logger.Sink = this;
        _listener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "Avalonia.Diagnostic.Source",
            Sample = (ref ActivityCreationOptions<ActivityContext> o) =>
                o.Name == "Avalonia.FindingResource" ? ActivitySamplingResult.AllDataAndRecorded : ActivitySamplingResult.None,
            ActivityStopped = OnLookup
        };
        ActivitySource.AddActivityListener(_listener);
        _opened = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));
    }

    private void OnLookup(Activity lookup)
    {
        if (lookup.GetTagItem("Key") is not string key) return;
        lock (_looked)
        {
            _looked.Add(key);
            if (lookup.GetTagItem("Result") is true) _found.Add(key);
        }
    }

    /// <summary>Everything found so far: log events, and resource keys no lookup found and no element of the window can find either.</summary>
    public IReadOnlyList<string> Check(Window window)
    {
        List<string> unfound;
        lock (_looked) unfound = [.. _looked.Except(_found)];
        return [.. _problems.Where(p => p.Holds()).Select(p => p.Message), .. unfound
            .Where(key => !window.GetSelfAndVisualDescendants().OfType<StyledElement>().Any(e => e.TryFindResource(key, e.ActualThemeVariant, out _)))
            .Select(key => $"Resource '{key}' not found")];
    }

    /// <summary>Adds a problem for each style class on the window's own controls (not template parts) that no style selector names.</summary>
    public void CheckStyles(Window window)
    {
        var styled = new HashSet<string>();
        void Collect(IStyle style)
        {
            if (style is StyleBase { } s)
            {
                foreach (Match m in ClassName().Matches((s as Style)?.Selector?.ToString() ?? string.Empty)) styled.Add(m.Groups[1].Value);
                CollectResources(s.Resources);
            }
            foreach (var child in style.Children) Collect(child);
        }
        void CollectResources(IResourceDictionary resources)
        {
            foreach (var value in resources.Values) if (value is ControlTheme theme) Collect(theme);
            foreach (var merged in resources.MergedDictionaries.OfType<IResourceDictionary>()) CollectResources(merged);
            foreach (var variant in resources.ThemeDictionaries.Values.OfType<IResourceDictionary>()) CollectResources(variant);
        }
        var elements = window.GetSelfAndVisualDescendants().OfType<StyledElement>().ToList();
        foreach (var style in elements.SelectMany(e => e.Styles).Concat(Application.Current!.Styles)) Collect(style);
        foreach (var resources in elements.Select(e => e.Resources).Append(Application.Current.Resources)) CollectResources(resources);
        foreach (var control in elements.Where(c => c.TemplatedParent is null))
            foreach (var name in control.Classes.Where(c => !c.StartsWith(':') && !styled.Contains(c)))
                _problems.Add(($"Could not find style for class '{name}' on {control.GetType().Name}", () => true));
    }

    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && Areas.Contains(area);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        // A null on the way along a binding's path (nothing selected yet) is expected, not an error.
        if (!IsEnabled(level, area) || propertyValues.LastOrDefault() is "Value is null.") return;
        var i = 0;
        var message = $"[{area}] {Placeholder().Replace(messageTemplate, m => i < propertyValues.Length ? $"{propertyValues[i++]}" : m.Value)} ({source?.GetType().Name})";
        // A view whose DataContext is inherited until its own model is assigned, right after construction, logs
        // bindings to members of the parent's model; such an error no longer holds once the member resolves.
        Func<bool> holds = () => true;
        if (source is StyledElement target && MissingMember().Match(message) is { Success: true } missing)
            holds = () => target.DataContext is not { } now || now.GetType().FullName == missing.Groups[2].Value
                || now.GetType().GetMember(missing.Groups[1].Value).Length == 0;
        lock (_looked) _problems.Add((message, holds));
    }

    public void Dispose()
    {
        foreach (var window in Opened.AsEnumerable().Reverse().Where(w => w.IsVisible))
            if (window is DraftDocumentWindow draft) draft.CloseWithoutPrompt(); else window.Close();
        _opened.Dispose();
        _listener.Dispose();
        Logger.Sink = _previous;
    }

    [GeneratedRegex(@"\.([A-Za-z_][\w-]*)")]
    private static partial Regex ClassName();

    [GeneratedRegex(@"property accessor for '([^']+)' on '([^']+)'")]
    private static partial Regex MissingMember();

    [GeneratedRegex(@"\{[^}]+\}")]
    private static partial Regex Placeholder();
}

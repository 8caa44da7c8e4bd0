/*
 * Edits the user's job date colours (overdue, today, upcoming) for the light and dark themes
 * through two palette view models shown in a list control. On load the view subscribes to the
 * model, refreshes it, then copies the model's colours into the palettes. Any later palette edit
 * sends both themes back to the model as one DTO. A guard flag keeps the copy into the palettes
 * from echoing back as edits. Until Configure supplies a model, loading does nothing.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Accounts;
using JobTracker.Shared.DTOs.Jobs;
using System.ComponentModel;

namespace JobTracker.Client.Avalonia.Views.Accounts;

public partial class PersonalPreferencesView : UserControl
{
    private PersonalPreferencesViewModel? _model;
    /// <summary>
    /// True only while SetColours writes into the palettes, so OnPaletteChanged ignores those
    /// changes.
    /// </summary>
    private bool _applying;

    public bool IsBusy => _model?.IsBusy ?? false;

    /// <summary>
    /// Index 0 is light and 1 is dark; OnPaletteChanged and SetColours both rely on this order.
    /// </summary>
    private readonly JobDatePaletteViewModel[] _palettes =
    [
        new("Light theme", JobDateColours.Defaults.Light),
        new("Dark theme", JobDateColours.Defaults.Dark),
    ];

    public PersonalPreferencesView()
    {
        InitializeComponent();
        Palettes.ItemsSource = _palettes;
        foreach (var p in _palettes)
            p.PropertyChanged += OnPaletteChanged;

        Loaded += OnLoaded;
        Unloaded += (_, _) =>
        {
            if (_model != null) _model.PropertyChanged -= OnModelChanged;
        };
    }

    public void Configure(PersonalPreferencesViewModel model)
    {
        _model = model;
        DataContext = model;
    }

    public Task RefreshAsync() => _model?.InitializeAsync() ?? Task.CompletedTask;

    public Task InvalidateAsync(Guid organizationId) => _model?.InvalidateAsync(organizationId) ?? Task.CompletedTask;

    public void Close() => _model?.Dispose();

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_model == null) return;
        // Removing before adding keeps repeated Loaded events from subscribing the handler twice.
        _model.PropertyChanged -= OnModelChanged;
        _model.PropertyChanged += OnModelChanged;
        await RefreshAsync();
        SetColours();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PersonalPreferencesViewModel.DateColours)) SetColours();
    }

    private void OnPaletteChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_applying) return;
        _model?.SetDateColours(new JobDateColoursDto { Light = _palettes[0].ToDto(), Dark = _palettes[1].ToDto() });
    }

    private void SetColours()
    {
        // Falls back to the built-in defaults when no model is set or it has no colours yet.
        var colours = _model?.DateColours ?? JobDateColours.Defaults;
        _applying = true;
        try
        {
            var dtos = new[] { colours.Light, colours.Dark };
            for (var i = 0; i < _palettes.Length; i++)
            {
                // Color.Parse throws on an unreadable colour string, leaving later palettes
                // unchanged, though the finally still clears _applying.
                _palettes[i].Overdue = global::Avalonia.Media.Color.Parse(dtos[i].Overdue);
                _palettes[i].Today = global::Avalonia.Media.Color.Parse(dtos[i].Today);
                _palettes[i].Upcoming = global::Avalonia.Media.Color.Parse(dtos[i].Upcoming);
            }
        }
        finally { _applying = false; }
    }
}

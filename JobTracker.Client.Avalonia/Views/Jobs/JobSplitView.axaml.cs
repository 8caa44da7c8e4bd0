/*
 * Shows two job lists in one grid, either side by side or stacked, with a draggable divider
 * between them, based on the model's Layout.SplitView settings and the control's width. The layout
 * is rebuilt when the size changes, on load, and when the model reports a Layout change. That
 * handler is attached on Loaded and detached on Unloaded. After the divider is dragged or a key is
 * released on it, the lists' measured sizes are saved back as a fraction through SetSplitShare.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using System;
using System.ComponentModel;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobSplitView : UserControl
{
    /// <summary>
    /// Null until the first arrangement, and SaveShare does nothing while it is null; with _share
    /// it caches the last applied layout.
    /// </summary>
    private bool? _stacked;
    private double _share;

    public JobSplitView() {
        InitializeComponent();

        SizeChanged += (_, _) => ArrangePanes();
        Divider.DragCompleted += (_, _) => SaveShare();
        Divider.KeyUp += (_, _) => SaveShare();

        Loaded += (_, _) => {
            if (DataContext is JobsViewModel model)
            {
                model.PropertyChanged += OnLayoutChanged;
            }
            ArrangePanes();
        };
        Unloaded += (_, _) => {
            if (DataContext is JobsViewModel model)
            {
                model.PropertyChanged -= OnLayoutChanged;
            }
        };
    }

    public JobSplitView(JobsViewModel model) : this() => DataContext = model;

    private void OnLayoutChanged(object? sender, PropertyChangedEventArgs args) {
        if (args.PropertyName == nameof(JobsViewModel.Layout)) ArrangePanes();
    }

    private void ArrangePanes() {
        if (DataContext is not JobsViewModel model || Bounds.Width <= 0) return;

        JobSplitViewDto dto = model.Layout.SplitView;
        // Below 960 wide the panes are stacked whatever the saved setting says, and the rotate
        // button is hidden.
        bool compact = Bounds.Width < 960;
        bool stacked = compact || dto.Stacked;

        RotateButton.IsVisible = !compact;
        RotateButton.Content = stacked ? "Side by side" : "Stack views";

        // Height can change without a mode change, so the minimum height is still refreshed on
        // this early return.
        if (_stacked == stacked && _share == dto.FirstShare)
        {
            if (stacked) UpdateMinimumHeight();
            return;
        }

        _stacked = stacked;
        _share = dto.FirstShare;
        Panes.ColumnDefinitions = new ColumnDefinitions(stacked ? "*" : "*,6,*");
        Panes.RowDefinitions = new RowDefinitions(stacked ? "*,6,*" : "*");

        Grid.SetColumn(Divider, stacked ? 0 : 1);
        Grid.SetRow(Divider, stacked ? 1 : 0);
        Grid.SetColumn(SecondList, stacked ? 0 : 2);
        Grid.SetRow(SecondList, stacked ? 2 : 0);
        Divider.ResizeDirection = stacked ? GridResizeDirection.Rows : GridResizeDirection.Columns;

        // A share of 0.3 gives 0.3* and 0.7*, splitting the space left after the 6-pixel divider
        // track 30/70.
        GridLength first = new(_share, GridUnitType.Star), second = new(1 - _share, GridUnitType.Star);
        if (stacked)
        {
            Panes.RowDefinitions[0].Height = first;
            Panes.RowDefinitions[2].Height = second;
            UpdateMinimumHeight();
        }
        else
        {
            Panes.ColumnDefinitions[0].Width = first;
            Panes.ColumnDefinitions[2].Width = second;
            Panes.ColumnDefinitions[0].MinWidth = Panes.ColumnDefinitions[2].MinWidth = 440;
        }
    }

    private void UpdateMinimumHeight() {
        // Takes half of what remains after 65 is removed, capped at 215 and never negative: a
        // height of 365 gives 150.
        double height = Math.Min(215, Math.Max(0, (Bounds.Height - 65d) / 2));
        Panes.RowDefinitions[0].MinHeight = Panes.RowDefinitions[2].MinHeight = height;
    }

    private void SaveShare() {
        if (_stacked is not bool stacked || DataContext is not JobsViewModel model) return;
        double firstLength = stacked ? FirstList.Bounds.Height : FirstList.Bounds.Width;
        double secondLength = stacked ? SecondList.Bounds.Height : SecondList.Bounds.Width;
        // Widths of 300 and 600 give a share of 1/3; the guard avoids dividing by zero.
        if (firstLength + secondLength > 0) model.SetSplitShare(firstLength / (firstLength + secondLength));
    }
}

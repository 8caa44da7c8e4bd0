/*
 * Builds the inventory item editor window's visual tree in code and binds its controls to
 * view-model properties by name. Named controls go into a NameScope that is attached to the window
 * only at the end, so lookups such as DocumentTabs work only after InitializeComponent returns.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Shared.Limits;
using System;

namespace JobTracker.Client.Avalonia.Windows.Inventory;

/// <summary>
/// Lightweight adding/editing document for one inventory item.
/// </summary>
public partial class CatalogueEditorWindow : DraftDocumentWindow
{
    // The tabs InitializeComponent registers by name, looked up as a markup-generated field would be.
    private TabControl DocumentTabs => NameScope.GetNameScope(this)!.Find<TabControl>("DocumentTabs")!;

    /// <summary>
    /// The root grid's rows are a 40-pixel title bar, the header, the tabs filling the remaining
    /// height and the footer; each section picks its row through Grid.RowProperty, so changing the
    /// row order means updating those indices.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        this.Bind(WindowFormHints.RequiredProperty, new Binding("IsEditing"));
        Classes.Add("document-window");
        this.Bind(TitleProperty, new Binding("Heading"));
        Width = 920;
        Height = 760;
        MinWidth = 760;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, new DynamicResourceExtension("AppWindowBackgroundBrush"));

        var header = new StackPanel
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(24, 18, 24, 12),
            Spacing = 6,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            Classes = { "page-title" },
                            [!TextBlock.TextProperty] = new Binding("Heading"),
                            TextTrimming = TextTrimming.CharacterEllipsis
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            [!TextBlock.TextProperty] = new Binding("QuantityDisplay"),
                            Classes = { "secondary" },
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                },
                new ProgressBar
                {
                    Height = 2,
                    IsIndeterminate = true,
                    [!Visual.IsVisibleProperty] = new Binding("IsBusy")
                },
                new FeedbackMessage
                {
                    Classes = { "form-message", "error" },
                    [!TextBlock.TextProperty] = new Binding("ErrorMessage")
                },
                new TextBlock
                {
                    Text = "This item changed elsewhere. Your entries are retained; review the saved version before saving.",
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = new Binding("HasRemoteChanges")
                }
            }
        };

        var itemName = new TextBox
        {
            Name = "ItemName",
            Classes = { "job-value" },
            [!TextBox.TextProperty] = new Binding("Name"),
            [!TextBox.IsReadOnlyProperty] = new Binding("!CanEdit"),
            MaxLength = InventoryLimits.Name,
            [AutomationProperties.NameProperty] = "Item name (required)"
        };
        nameScope.Register("ItemName", itemName);

        var reorderAtInput = new NumericUpDown
        {
            Name = "ReorderAtInput",
            [!NumericUpDown.ValueProperty] = new Binding("ReorderAt"),
            FormatString = "0.####",
            Minimum = 0m,
            Maximum = InventoryLimits.MaximumAmount,
            [!InputElement.IsEnabledProperty] = new Binding("CanEdit"),
            ShowButtonSpinner = false,
            Watermark = "Not set",
            [AutomationProperties.NameProperty] = "Reorder at"
        };
        nameScope.Register("ReorderAtInput", reorderAtInput);

        var restockToInput = new NumericUpDown
        {
            Name = "RestockToInput",
            [!NumericUpDown.ValueProperty] = new Binding("RestockTo"),
            FormatString = "0.####",
            Minimum = 0m,
            Maximum = InventoryLimits.MaximumAmount,
            [!InputElement.IsEnabledProperty] = new Binding("CanEdit"),
            ShowButtonSpinner = false,
            Watermark = "Not set",
            [AutomationProperties.NameProperty] = "Restock to"
        };
        nameScope.Register("RestockToInput", restockToInput);

        var restockingSection = new StackPanel
        {
            Name = "RestockingSection",
            Spacing = 10,
            Margin = new Thickness(0, 8, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsStocked"),
            Children =
            {
                new TextBlock { Classes = { "section-title" }, Text = "Restocking" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        new StackPanel
                        {
                            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("AppGap"),
                            Children =
                            {
                                new TextBlock { Classes = { "field-label" }, Text = "Reorder at" },
                                reorderAtInput
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("AppGap"),
                            Children =
                            {
                                new TextBlock { Classes = { "field-label" }, Text = "Restock to" },
                                restockToInput
                            }
                        }
                    }
                },
                new TextBlock
                {
                    Classes = { "muted" },
                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontCaption"),
                    [!TextBlock.TextProperty] = new Binding("RestockSuggestion"),
                    [!Visual.IsVisibleProperty] = new Binding("RestockSuggestion")
                    {
                        Converter = StringConverters.IsNotNullOrEmpty
                    }
                }
            }
        };
        nameScope.Register("RestockingSection", restockingSection);

        var openingQuantityInput = new NumericUpDown
        {
            Name = "OpeningQuantityInput",
            [!NumericUpDown.ValueProperty] = new Binding("OpeningQuantity"),
            FormatString = "0.####",
            Minimum = 0m,
            Maximum = InventoryLimits.MaximumAmount,
            [!InputElement.IsEnabledProperty] = new Binding("CanEdit"),
            [AutomationProperties.NameProperty] = "Current quantity"
        };
        nameScope.Register("OpeningQuantityInput", openingQuantityInput);

        var openingQuantitySection = new StackPanel
        {
            Name = "OpeningQuantitySection",
            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("AppGap"),
            [!Visual.IsVisibleProperty] = new Binding("ShowOpeningQuantity"),
            Children =
            {
                new TextBlock { Classes = { "field-label" }, Text = "Current quantity" },
                openingQuantityInput
            }
        };
        nameScope.Register("OpeningQuantitySection", openingQuantitySection);

        var detailsSection = new Border
        {
            Classes = { "job-form-section" },
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Classes = { "section-title" }, Text = "Item details" },
                    new TextBlock { Classes = { "field-label" }, Text = "Name *" },
                    itemName,
                    new TextBlock { Classes = { "field-label" }, Text = "Code" },
                    new TextBox
                    {
                        Classes = { "job-value" },
                        [!TextBox.TextProperty] = new Binding("Code"),
                        [!TextBox.IsReadOnlyProperty] = new Binding("!CanEdit"),
                        MaxLength = InventoryLimits.Code,
                        [AutomationProperties.NameProperty] = "Item code"
                    },
                    new TextBlock { Classes = { "field-label" }, Text = "Description" },
                    new TextBox
                    {
                        Classes = { "job-value", "multiline" },
                        [!TextBox.TextProperty] = new Binding("Description"),
                        [!TextBox.IsReadOnlyProperty] = new Binding("!CanEdit"),
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap,
                        Height = 120,
                        MaxLength = InventoryLimits.Description,
                        [AutomationProperties.NameProperty] = "Item description"
                    },
                    restockingSection
                }
            }
        };

        var stockSection = new Border
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "job-form-section" },
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Classes = { "section-title" }, Text = "Stock and pricing" },
                    new TextBlock { Classes = { "field-label" }, Text = "Type *" },
                    new ComboBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Kinds"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("Kind"),
                        [!InputElement.IsEnabledProperty] = new Binding("CanChangeType"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        [AutomationProperties.NameProperty] = "Item type",
                        ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLabelItem())
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("KindDescription"),
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontCaption")
                    },
                    new TextBlock { Classes = { "field-label" }, Text = "Unit *" },
                    new Grid
                    {
                        Children =
                        {
                            new UnitPicker
                            {
                                [!AutoCompleteBox.TextProperty] = new Binding("Unit") { Mode = BindingMode.TwoWay },
                                [!Visual.IsVisibleProperty] = new Binding("CanChangeType"),
                                [AutomationProperties.NameProperty] = "Unit (required)"
                            },
                            new TextBlock
                            {
                                Classes = { "line-value" },
                                [!TextBlock.TextProperty] = new Binding("Unit"),
                                [!Visual.IsVisibleProperty] = new Binding("!CanChangeType")
                            }
                        }
                    },
                    openingQuantitySection,
                    new TextBlock
                    {
                        Classes = { "secondary" },
                        [!TextBlock.TextProperty] = new Binding("PriceCaption")
                    },
                    new TextBlock { Classes = { "field-label" }, Text = "Cost price" },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 8,
                        Children =
                        {
                            new NumericUpDown
                            {
                                [!NumericUpDown.ValueProperty] = new Binding("CostPrice"),
                                FormatString = "0.00",
                                Minimum = 0m,
                                Maximum = InventoryLimits.MaximumAmount,
                                [!InputElement.IsEnabledProperty] = new Binding("CanEdit"),
                                ShowButtonSpinner = false,
                                [AutomationProperties.NameProperty] = "Cost price"
                            },
                            new TaxBasisPicker
                            {
                                [Grid.ColumnProperty] = 1,
                                MinWidth = 138,
                                [!TaxBasisPicker.TaxLabelProperty] = new Binding("TaxLabel"),
                                [!TaxBasisPicker.BasisProperty] = new Binding("CostBasis"),
                                [!Visual.IsVisibleProperty] = new Binding("CanChoosePriceBasis"),
                                [!InputElement.IsEnabledProperty] = new Binding("CanEdit"),
                                [AutomationProperties.NameProperty] = "Cost price basis"
                            }
                        }
                    },
                    new TextBlock
                    {
                        Classes = { "field-label" },
                        [!TextBlock.TextProperty] = new Binding("SellingPriceLabel")
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 8,
                        Children =
                        {
                            new NumericUpDown
                            {
                                [!NumericUpDown.ValueProperty] = new Binding("SellingPrice"),
                                FormatString = "0.00",
                                Minimum = 0m,
                                Maximum = InventoryLimits.MaximumAmount,
                                [!InputElement.IsEnabledProperty] = new Binding("CanEdit"),
                                ShowButtonSpinner = false,
                                [AutomationProperties.NameProperty] = "Selling price"
                            },
                            new TaxBasisPicker
                            {
                                [Grid.ColumnProperty] = 1,
                                MinWidth = 138,
                                [!TaxBasisPicker.TaxLabelProperty] = new Binding("TaxLabel"),
                                [!TaxBasisPicker.BasisProperty] = new Binding("SellingBasis"),
                                [!Visual.IsVisibleProperty] = new Binding("CanChoosePriceBasis"),
                                [!InputElement.IsEnabledProperty] = new Binding("CanEdit"),
                                [AutomationProperties.NameProperty] = "Selling price basis"
                            }
                        }
                    }
                }
            }
        };

        var detailsTab = new TabItem
        {
            Header = "Details",
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    [!Grid.ColumnSpacingProperty] = new DynamicResourceExtension("AppSectionGap"),
                    Margin = new Thickness(0, 16, 0, 0),
                    Children = { detailsSection, stockSection }
                }
            }
        };

        var historyTab = new TabItem
        {
            Header = "History",
            [!InputElement.IsEnabledProperty] = new Binding("IsSaved"),
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Margin = new Thickness(0, 16, 0, 0),
                Children =
                {
                    new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("History"),
                            ItemTemplate = new FuncDataTemplate<InventoryActivityViewModel>((_, _) => BuildActivityItem())
                        }
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Margin = new Thickness(0, 12, 0, 0),
                        Children =
                        {
                            new Button
                            {
                                Classes = { "secondary" },
                                Content = "Previous",
                                [!Button.CommandProperty] = new Binding("PreviousHistoryCommand")
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Binding("HistoryPage"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "secondary" },
                                Content = "Next",
                                [!Button.CommandProperty] = new Binding("NextHistoryCommand")
                            }
                        }
                    }
                }
            }
        };

        var documentTabs = new TabControl
        {
            Name = "DocumentTabs",
            [Grid.RowProperty] = 2,
            Margin = new Thickness(24, 0, 24, 16),
            Items = { detailsTab, historyTab }
        };
        nameScope.Register("DocumentTabs", documentTabs);

        var adjustStockButton = new Button
        {
            Name = "AdjustStockButton",
            Classes = { "secondary" },
            Content = "Adjust stock",
            [!Button.CommandProperty] = new Binding("AdjustCommand"),
            [!Visual.IsVisibleProperty] = new Binding("CanAdjustStock")
        };
        nameScope.Register("AdjustStockButton", adjustStockButton);

        var archiveButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            [!ContentControl.ContentProperty] = new Binding("ArchiveLabel"),
            [!Button.CommandProperty] = new Binding("ArchiveOrRestoreCommand"),
            [!Visual.IsVisibleProperty] = new Binding("CanArchive")
        };
        archiveButton.BindClass("danger", new Binding("!IsArchived"), null);
        archiveButton.BindClass("secondary", new Binding("IsArchived"), null);

        var useLatestButton = new Button
        {
            Classes = { "secondary" },
            Content = "Use saved item",
            [!Visual.IsVisibleProperty] = new Binding("HasRemoteChanges"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
        };
        useLatestButton.Click += OnUseLatest;

        var cancelEditButton = new Button
        {
            Classes = { "secondary", "offline-safe" },
            Content = "Cancel edits",
            [!Visual.IsVisibleProperty] = new Binding("CanCancelEdits"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
        };
        cancelEditButton.Click += OnCancelEdit;

        var saveItemButton = new Button
        {
            Name = "SaveItemButton",
            Classes = { "primary" },
            [!ContentControl.ContentProperty] = new Binding("SaveLabel"),
            [!Button.CommandProperty] = new Binding("SaveCommand"),
            [!Visual.IsVisibleProperty] = new Binding("IsEditing")
        };
        nameScope.Register("SaveItemButton", saveItemButton);

        var closeButton = new Button
        {
            Classes = { "secondary", "offline-safe" },
            Content = "Close",
            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
        };
        closeButton.Click += OnClose;

        var footer = new Border
        {
            [Grid.RowProperty] = 3,
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppCardBorderBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            [!Decorator.PaddingProperty] = new DynamicResourceExtension("AppFooterPadding"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10,
                Children =
                {
                    adjustStockButton,
                    archiveButton,
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            useLatestButton,
                            new Button
                            {
                                Classes = { "primary" },
                                Content = "Edit item",
                                [!Button.CommandProperty] = new Binding("BeginEditCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("CanBeginEdit")
                            },
                            cancelEditButton,
                            saveItemButton,
                            closeButton
                        }
                    }
                }
            }
        };

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("40,Auto,*,Auto"),
            Children = { new DocumentTitleBar(), header, documentTabs, footer }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}

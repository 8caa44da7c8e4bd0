/*
 * Builds the invoice editor's control tree in code: a header, four tabs (details, jobs, quotes,
 * payments) and a footer. Visibility and enabled state bind by name to data-context properties,
 * and clicks go to the class's On… handlers. The named controls are registered in a fresh name
 * scope so they can be looked up by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Views.Jobs;
using JobTracker.Client.Avalonia.Views.Quotes;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.Enums.Accounts;

namespace JobTracker.Client.Avalonia.Windows.Invoices;

public partial class InvoiceEditorWindow : DraftDocumentWindow

{
    /// <summary>
    /// These fields stay null until InitializeComponent assigns them.
    /// </summary>
    private TabControl Tabs = null!;
    private SalesDocumentForm DocumentForm = null!;
    private RelatedJobsView JobsSection = null!;
    private RelatedQuotesView QuotesSection = null!;
    private TabItem PaymentsTab = null!;
    private Button PrintReceiptButton = null!;
    private NumericUpDown ReceiptAmount = null!;
    private TextBox ReceiptReason = null!;
    private DocumentSaveButton SaveActions = null!;

    private Control BuildPendingJobItem() => BuildFromTemplate("StagedItemTemplate");
    private Control BuildPendingQuoteItem() => BuildFromTemplate("StagedLineTemplate");
    private Control BuildPaymentItem() => BuildFromTemplate("WrappedLabelTemplate");

    /// <summary>
    /// Builds the resource template with no data; each list item's DataContext then feeds the
    /// template's bindings.
    /// </summary>
    private Control BuildFromTemplate(string key) => ((IDataTemplate)Resources[key]!).Build(null)!;

    /// <summary>
    /// The XAML load must come first, since the item templates read from Resources only exist after
    /// it.
    /// </summary>
    private void InitializeComponent()
    {
        // Loads InvoiceEditorWindow.axaml, which holds the item templates used below.
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        RememberedWindow.SetKind(this, DesktopWindowKind.Invoice);
        Classes.Add("document-window");
        this[!WindowFormHints.RequiredProperty] = new Binding("IsEditing");
        this[!TitleProperty] = new Binding("Heading");
        this.Bind(WidthProperty, this.GetResourceObservable("AppEditorWidth"));
        this.Bind(HeightProperty, this.GetResourceObservable("AppEditorHeight"));
        MinWidth = 900;
        MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, this.GetResourceObservable("AppWindowBackgroundBrush"));

        var printButton = new Button
        {
            Classes = { "secondary" },
            Content = "Preview / PDF",
            [!InputElement.IsEnabledProperty] = new Binding("CanPrint")
        };
        printButton.Click += OnPrint;

        var deleteButton = new Button
        {
            Classes = { "secondary" },
            Content = "Delete invoice",
            [!IsVisibleProperty] = new Binding("CanDelete")
        };
        deleteButton.Click += OnDelete;

        var creditNoteButton = new Button
        {
            Classes = { "secondary" },
            Content = "Credit note / PDF",
            [!IsVisibleProperty] = new Binding("HasCreditNote"),
            [!InputElement.IsEnabledProperty] = new Binding("CanPrint")
        };
        creditNoteButton.Click += OnCreditNote;

        var header = new StackPanel
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(18, 10, 18, 6),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        new TextBlock
                        {
                            Classes = { "page-title" },
                            [!TextBlock.TextProperty] = new Binding("Heading")
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            [!TextBlock.TextProperty] = new Binding("StateDisplay"),
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 2,
                            [!IsVisibleProperty] = new Binding("IsSaved"),
                            [!TextBlock.TextProperty] = new Binding("BalanceDisplay") { StringFormat = "Balance {0}" },
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    [!IsVisibleProperty] = new Binding("IsSaved"),
                    Children = { printButton, deleteButton, creditNoteButton }
                },
                new FeedbackMessage
                {
                    Classes = { "form-message", "error" },
                    [!TextBlock.TextProperty] = new Binding("ErrorMessage")
                },
                new FeedbackMessage
                {
                    Classes = { "form-message", "success" },
                    [!TextBlock.TextProperty] = new Binding("SuccessMessage")
                },
                new FeedbackMessage
                {
                    Text = "Unsaved changes",
                    [!FeedbackMessage.IsActiveProperty] = new Binding("IsDirty")
                },
                new TextBlock
                {
                    Classes = { "muted" },
                    Text = "Customer details and charges are fixed to the source quote version.",
                    [!IsVisibleProperty] = new Binding("QuoteSourced")
                },
                new TextBlock
                {
                    Text = "Reload to review the saved invoice before making further changes.",
                    [!IsVisibleProperty] = new Binding("HasRemoteChanges")
                },
                new ProgressBar
                {
                    Height = 2,
                    IsIndeterminate = true,
                    [!IsVisibleProperty] = new Binding("IsBusy")
                }
            }
        };
        header.Bind(StackPanel.SpacingProperty, header.GetResourceObservable("AppGap"));

        DocumentForm = new SalesDocumentForm { Name = "DocumentForm" };
        var detailsTab = new TabItem
        {
            Header = "Details",
            Content = DocumentForm
        };

        JobsSection = new RelatedJobsView { Name = "JobsSection" };
        var linkJobsButton = new Button
        {
            Classes = { "secondary" },
            Content = "Link existing job",
            HorizontalAlignment = HorizontalAlignment.Right,
            [!InputElement.IsEnabledProperty] = new Binding("CanLinkJobs")
        };
        linkJobsButton.Click += OnStageJobs;
        var jobsTab = new TabItem
        {
            Header = "Jobs",
            [!IsVisibleProperty] = new Binding("CanViewJobs"),
            Content = new Grid
            {
                Children =
                {
                    new Border
                    {
                        [!IsVisibleProperty] = new Binding("IsSaved"),
                        Child = JobsSection
                    },
                    new StackPanel
                    {
                        [!IsVisibleProperty] = new Binding("!IsSaved"),
                        Spacing = 10,
                        Margin = new Thickness(0, 12, 0, 12),
                        Children =
                        {
                            linkJobsButton,
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("PendingJobs"),
                                ItemTemplate = new FuncDataTemplate<InvoiceLinkDto>((_, _) => BuildPendingJobItem())
                            }
                        }
                    }
                }
            }
        };

        QuotesSection = new RelatedQuotesView { Name = "QuotesSection" };
        var linkQuotesButton = new Button
        {
            Classes = { "secondary" },
            Content = "Link existing quote",
            HorizontalAlignment = HorizontalAlignment.Right,
            [!InputElement.IsEnabledProperty] = new Binding("CanLinkQuotes")
        };
        linkQuotesButton.Click += OnStageQuotes;
        var quotesTab = new TabItem
        {
            Header = "Quotes",
            [!IsVisibleProperty] = new Binding("CanViewQuotes"),
            Content = new Grid
            {
                Children =
                {
                    new Border
                    {
                        [!IsVisibleProperty] = new Binding("IsSaved"),
                        Child = QuotesSection
                    },
                    new StackPanel
                    {
                        [!IsVisibleProperty] = new Binding("!IsSaved"),
                        Spacing = 10,
                        Margin = new Thickness(0, 12, 0, 12),
                        Children =
                        {
                            linkQuotesButton,
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("PendingQuotes"),
                                ItemTemplate = new FuncDataTemplate<InvoiceLinkDto>((_, _) => BuildPendingQuoteItem())
                            }
                        }
                    }
                }
            }
        };

        PrintReceiptButton = new Button
        {
            Name = "PrintReceiptButton",
            [Grid.ColumnProperty] = 1,
            Classes = { "secondary" },
            Content = "Print receipt",
            [!IsVisibleProperty] = new Binding("CanPrintReceipt")
        };
        PrintReceiptButton.Click += OnReceipt;

        var correctButton = new Button
        {
            Classes = { "secondary" },
            Content = "Correct payment",
            [!IsVisibleProperty] = new Binding("CanCorrect"),
            [!InputElement.IsEnabledProperty] = new Binding("CanChooseReceipt")
        };
        correctButton.Click += OnCorrect;

        var reverseButton = new Button
        {
            Classes = { "secondary" },
            Content = "Reverse payment",
            [!IsVisibleProperty] = new Binding("CanCorrect"),
            [!InputElement.IsEnabledProperty] = new Binding("CanChooseReceipt")
        };
        reverseButton.Click += OnReverse;

        var voidButton = new Button
        {
            Classes = { "secondary" },
            Content = "Void invoice",
            [!IsVisibleProperty] = new Binding("HasVoidAccess"),
            [!InputElement.IsEnabledProperty] = new Binding("CanStartVoid")
        };
        voidButton.Click += OnVoid;

        var historySection = new Border
        {
            Classes = { "job-form-section" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "section-title" },
                                Text = "Payment history",
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            PrintReceiptButton
                        }
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("PaymentSummary"),
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        Text = "No payments recorded.",
                        [!IsVisibleProperty] = new Binding("!HasPayments")
                    },
                    new ListBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Payments"),
                        [!ListBox.SelectedItemProperty] = new Binding("SelectedPayment") { Mode = BindingMode.TwoWay },
                        [!InputElement.IsEnabledProperty] = new Binding("!IsCorrecting"),
                        [!IsVisibleProperty] = new Binding("HasPayments"),
                        MaxHeight = 210,
                        ItemTemplate = new FuncDataTemplate<InvoicePaymentDto>((_, _) => BuildPaymentItem())
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        [!IsVisibleProperty] = new Binding("ShowHistoryActions"),
                        Children = { correctButton, reverseButton, voidButton }
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        Text = "Changing a receipt requires the Correct payments permission.",
                        [!IsVisibleProperty] = new Binding("ShowCorrectionPermissionHint")
                    }
                }
            }
        };

        var useBalanceButton = new Button
        {
            Classes = { "secondary" },
            [Grid.ColumnProperty] = 1,
            Content = "Use remaining balance",
            [!IsVisibleProperty] = new Binding("ShowRecordButton")
        };
        useBalanceButton.Click += OnPaidInFull;

        ReceiptAmount = new NumericUpDown
        {
            Name = "ReceiptAmount",
            [Grid.RowProperty] = 1,
            [!NumericUpDown.ValueProperty] = new Binding("PaymentAmount"),
            Minimum = 0m,
            Maximum = 99999999999999999999m,
            FormatString = "0.00",
            ShowButtonSpinner = false
        };

        var recordButton = new Button
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 3,
            Classes = { "primary" },
            Content = "Record payment",
            [!IsVisibleProperty] = new Binding("ShowRecordButton"),
            [!InputElement.IsEnabledProperty] = new Binding("CanSubmitPayment")
        };
        recordButton.Click += OnPayment;

        var entrySection = new Border
        {
            Classes = { "job-form-section" },
            [!IsVisibleProperty] = new Binding("ShowPaymentEntry"),
            Child = new StackPanel
            {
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
                                Classes = { "section-title" },
                                [!TextBlock.TextProperty] = new Binding("PaymentEntryHeading")
                            },
                            useBalanceButton
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("150,170,*,Auto"),
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        ColumnSpacing = 8,
                        RowSpacing = 4,
                        Children =
                        {
                            new TextBlock { Text = "Amount" },
                            new TextBlock { [Grid.ColumnProperty] = 1, Text = "Date received" },
                            new TextBlock { [Grid.ColumnProperty] = 2, Text = "Payment reference" },
                            ReceiptAmount,
                            new CalendarDatePicker
                            {
                                [Grid.RowProperty] = 1,
                                [Grid.ColumnProperty] = 1,
                                [!CalendarDatePicker.SelectedDateProperty] = new Binding("PaymentDate")
                            },
                            new TextBox
                            {
                                [Grid.RowProperty] = 1,
                                [Grid.ColumnProperty] = 2,
                                [!TextBox.TextProperty] = new Binding("PaymentReference"),
                                MaxLength = 500
                            },
                            recordButton
                        }
                    }
                }
            }
        };

        ReceiptReason = new TextBox
        {
            Name = "ReceiptReason",
            [!TextBox.TextProperty] = new Binding("CorrectionReason"),
            Watermark = "Reason for change",
            MaxLength = 500
        };

        var cancelCorrectionButton = new Button
        {
            Classes = { "secondary" },
            Content = "Cancel",
            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
        };
        cancelCorrectionButton.Click += OnCancelCorrection;

        var applyCorrectionButton = new Button
        {
            Classes = { "primary" },
            [!ContentControl.ContentProperty] = new Binding("CorrectionActionLabel"),
            [!InputElement.IsEnabledProperty] = new Binding("CanApplyCorrection")
        };
        applyCorrectionButton.Click += OnApplyCorrection;

        var correctionSection = new Border
        {
            Classes = { "job-form-section" },
            [!IsVisibleProperty] = new Binding("IsCorrecting"),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("CorrectionPrompt"),
                        TextWrapping = TextWrapping.Wrap
                    },
                    ReceiptReason,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { cancelCorrectionButton, applyCorrectionButton }
                    }
                }
            }
        };

        PaymentsTab = new TabItem
        {
            Name = "PaymentsTab",
            Header = "Payments",
            [!InputElement.IsEnabledProperty] = new Binding("IsSaved"),
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(0, 12, 0, 12),
                    Spacing = 12,
                    Children =
                    {
                        historySection,
                        entrySection,
                        correctionSection,
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("SavedInvoice.VoidReason"),
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            }
        };

        Tabs = new TabControl
        {
            Name = "Tabs",
            [Grid.RowProperty] = 2,
            Margin = new Thickness(18, 0, 18, 6),
            Items = { detailsTab, jobsTab, quotesTab, PaymentsTab }
        };

        var editButton = new Button
        {
            Classes = { "secondary" },
            Content = "Edit draft",
            [!IsVisibleProperty] = new Binding("CanBeginEdit")
        };
        editButton.Click += OnEdit;

        var cancelEditsButton = new Button
        {
            Classes = { "secondary" },
            Content = "Cancel edits",
            [!IsVisibleProperty] = new Binding("CanCancelEdits")
        };
        cancelEditsButton.Click += OnCancel;

        var paidInFullButton = new Button
        {
            Classes = { "primary" },
            Content = "Paid in full",
            [!IsVisibleProperty] = new Binding("ShowRecordButton")
        };
        paidInFullButton.Click += OnPaidInFull;

        SaveActions = new DocumentSaveButton
        {
            Name = "SaveActions",
            SaveLabel = "Save invoice",
            [!DocumentSaveButton.CanSaveOnlyProperty] = new Binding("CanFinish"),
            [!DocumentSaveButton.CanDeliverProperty] = new Binding("CanSaveOutput"),
            [!IsVisibleProperty] = new Binding("ShowSave")
        };

        var footer = new SalesDocumentFooter
        {
            [Grid.RowProperty] = 3,
            Actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { editButton, cancelEditsButton, paidInFullButton, SaveActions }
            }
        };
        footer.Reload += OnReload;

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("40,Auto,*,Auto"),
            Children = { new DocumentTitleBar(), header, Tabs, footer }
        };

        var nameScope = new NameScope();
        nameScope.Register("Tabs", Tabs);
        nameScope.Register("DocumentForm", DocumentForm);
        nameScope.Register("JobsSection", JobsSection);
        nameScope.Register("QuotesSection", QuotesSection);
        nameScope.Register("PaymentsTab", PaymentsTab);
        nameScope.Register("PrintReceiptButton", PrintReceiptButton);
        nameScope.Register("ReceiptAmount", ReceiptAmount);
        nameScope.Register("ReceiptReason", ReceiptReason);
        nameScope.Register("SaveActions", SaveActions);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}

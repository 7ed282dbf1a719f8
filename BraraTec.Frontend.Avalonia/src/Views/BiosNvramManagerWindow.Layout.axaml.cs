/*
 * Builds the BIOS/NVRAM manager window's control tree in code: a header, a tab control with a BIOS
 * tab and an NVRAM tab, and a footer with a Close button. Each tab has a folder toolbar, a summary
 * line, a list beside a detail panel, action buttons and a status line. Click and selection events
 * go to handler methods of this partial class.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BraraTec.Host;
using BraraTec.Storage;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class BiosNvramManagerWindow : Window
{
    /// <summary>
    /// Each of these fields is assigned only in InitializeComponent, so it stays null until that
    /// method has run.
    /// </summary>
    private TextBlock GameText;
    private TextBox BiosFolderBox;
    private TextBlock BiosSummaryText;
    private ListBox BiosList;
    private TextBlock DetailBiosName;
    private TextBlock DetailBiosKind;
    private TextBlock DetailBiosRegion;
    private TextBlock DetailBiosMd5;
    private TextBlock DetailBiosSize;
    private TextBlock DetailBiosFlags;
    private TextBlock DetailBiosPath;
    private TextBlock DetailBiosNotes;
    private Button UseBios1Button;
    private Button UseBios2Button;
    private Button AssignBiosButton;
    private Button ClearBiosAssignmentButton;
    private Button OpenBiosFolderButton;
    private TextBlock BiosStatusText;
    private TextBox NvramFolderBox;
    private TextBlock NvramSummaryText;
    private ListBox NvramList;
    private TextBlock DetailNvramTitle;
    private TextBlock DetailNvramMode;
    private TextBlock DetailNvramVersion;
    private TextBlock DetailNvramGame;
    private TextBlock DetailNvramSize;
    private TextBlock DetailNvramModified;
    private TextBlock DetailNvramState;
    private TextBlock DetailNvramPath;
    private Button BackupNvramButton;
    private Button ImportNvramButton;
    private Button ResetNvramButton;
    private Button DeleteNvramButton;
    private Button OpenNvramFolderButton;
    private TextBlock NvramStatusText;
    private TextBlock FooterText;

    /// <summary>
    /// The local helpers give every named control both a Name and an entry in one NameScope. That
    /// scope is attached to the window and completed only after all controls are registered. Every
    /// action button except the two Open Folder buttons starts disabled. Each detail border binds
    /// its background and border brushes to the SurfaceBrush and BorderBrush resources, so those
    /// brushes follow changes to the resources.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Register<T>(string name, T control) where T : Control
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        TextBlock FolderLabel()
        {
            var label = new TextBlock
            {
                Text = "Folder",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(label, 0);
            return label;
        }

        Button ToolbarButton(int column, string content, EventHandler<RoutedEventArgs> click, string tip)
        {
            var button = new Button
            {
                Content = content,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(button, column);
            button.Click += click;
            ToolTip.SetTip(button, tip);
            return button;
        }

        TextBlock FieldLabel(int row, string text)
        {
            var label = new TextBlock { Text = text, Opacity = 0.65 };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            return label;
        }

        TextBlock FieldValue(string name, int row, bool wrap)
        {
            var value = Register(name, new TextBlock());
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            if (wrap)
                value.TextWrapping = TextWrapping.Wrap;
            return value;
        }

        Button ActionButton(string name, string content, EventHandler<RoutedEventArgs> click, bool enabled, string tip)
        {
            var button = Register(name, new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
            button.Click += click;
            if (!enabled)
                button.IsEnabled = false;
            ToolTip.SetTip(button, tip);
            return button;
        }

        Border DetailBorder(Control content)
        {
            var border = new Border
            {
                Margin = new Thickness(10, 0, 0, 0),
                Padding = new Thickness(10),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = new ScrollViewer { Content = content }
            };
            Grid.SetColumn(border, 1);
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceBrush"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));
            return border;
        }

        TextBlock StatusText(string name, string tip)
        {
            var status = Register(name, new TextBlock
            {
                Opacity = 0.8,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetRow(status, 3);
            ToolTip.SetTip(status, tip);
            return status;
        }

        TextBlock SummaryText(string name, string tip)
        {
            var summary = Register(name, new TextBlock
            {
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });
            Grid.SetRow(summary, 1);
            ToolTip.SetTip(summary, tip);
            return summary;
        }

        Title = "BIOS / NVRAM Manager";
        Width = 1000;
        Height = 680;
        MinWidth = 820;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(12)
        };
        Content = root;

        // Header
        var header = new StackPanel { Spacing = 2 };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var titleText = new TextBlock { Text = "BIOS / NVRAM Manager" };
        titleText.Classes.Add("sectionTitle");
        ToolTip.SetTip(titleText, "Inspect BIOS images and manage the NVRAM images used by the emulator.");
        header.Children.Add(titleText);

        GameText = Register("GameText", new TextBlock
        {
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap
        });
        ToolTip.SetTip(GameText, "Per-game BIOS assignments and the current game's NVRAM image.");
        header.Children.Add(GameText);

        // Tabs
        var tabs = new TabControl { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(tabs, 1);
        ToolTip.SetTip(tabs, "Switch between BIOS images, NVRAM per game, and shared NVRAM tooling.");
        root.Children.Add(tabs);

        // BIOS tab
        var biosTab = new TabItem { Header = "BIOS images" };
        ToolTip.SetTip(biosTab, "Scan a folder, import a ROM, and choose the BIOS used by the emulator.");
        tabs.Items.Add(biosTab);

        var biosGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(0, 8, 0, 8)
        };
        biosTab.Content = biosGrid;

        var biosToolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 4)
        };
        Grid.SetRow(biosToolbar, 0);
        biosGrid.Children.Add(biosToolbar);

        biosToolbar.Children.Add(FolderLabel());
        BiosFolderBox = Register("BiosFolderBox", new TextBox { VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(BiosFolderBox, 1);
        ToolTip.SetTip(BiosFolderBox, "Folder scanned for 1 MB BIOS images and optional BIOS2/Kanji fonts.");
        biosToolbar.Children.Add(BiosFolderBox);
        biosToolbar.Children.Add(ToolbarButton(2, "Browse...", OnBrowseBiosFolderAsync, "Choose the BIOS folder."));
        biosToolbar.Children.Add(ToolbarButton(3, "Scan", OnScanBios, "Re-scan the folder and validate every BIOS image."));
        biosToolbar.Children.Add(ToolbarButton(4, "Import...", OnImportBiosAsync, "Copy a validated BIOS image into the folder."));

        BiosSummaryText = SummaryText("BiosSummaryText", "Scan summary and recognized image counts.");
        biosGrid.Children.Add(BiosSummaryText);

        var biosBody = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,340"),
            Margin = new Thickness(0, 4, 0, 4)
        };
        Grid.SetRow(biosBody, 2);
        biosGrid.Children.Add(biosBody);

        BiosList = Register("BiosList", new ListBox
        {
            ItemTemplate = new FuncDataTemplate(typeof(BiosProfile), (_, _) => BuildBiosProfileItem())
        });
        Grid.SetColumn(BiosList, 0);
        BiosList.SelectionChanged += OnBiosSelectionChanged;
        ToolTip.SetTip(BiosList, "Recognized BIOS images. Select one to inspect or use it.");
        biosBody.Children.Add(BiosList);

        var biosDetails = new StackPanel { Spacing = 8 };
        biosBody.Children.Add(DetailBorder(biosDetails));

        DetailBiosName = Register("DetailBiosName", new TextBlock
        {
            Text = "Select a BIOS image",
            TextWrapping = TextWrapping.Wrap
        });
        DetailBiosName.Classes.Add("sectionTitle");
        biosDetails.Children.Add(DetailBiosName);

        var biosFields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto")
        };
        biosDetails.Children.Add(biosFields);

        biosFields.Children.Add(FieldLabel(0, "Kind"));
        DetailBiosKind = FieldValue("DetailBiosKind", 0, false);
        biosFields.Children.Add(DetailBiosKind);
        biosFields.Children.Add(FieldLabel(1, "Region"));
        DetailBiosRegion = FieldValue("DetailBiosRegion", 1, false);
        biosFields.Children.Add(DetailBiosRegion);
        biosFields.Children.Add(FieldLabel(2, "MD5"));
        DetailBiosMd5 = FieldValue("DetailBiosMd5", 2, true);
        DetailBiosMd5.FontFamily = new FontFamily("Consolas,monospace");
        biosFields.Children.Add(DetailBiosMd5);
        biosFields.Children.Add(FieldLabel(3, "Size"));
        DetailBiosSize = FieldValue("DetailBiosSize", 3, false);
        biosFields.Children.Add(DetailBiosSize);
        biosFields.Children.Add(FieldLabel(4, "Flags"));
        DetailBiosFlags = FieldValue("DetailBiosFlags", 4, true);
        biosFields.Children.Add(DetailBiosFlags);
        biosFields.Children.Add(FieldLabel(5, "Path"));
        DetailBiosPath = FieldValue("DetailBiosPath", 5, true);
        biosFields.Children.Add(DetailBiosPath);

        DetailBiosNotes = Register("DetailBiosNotes", new TextBlock
        {
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        });
        biosDetails.Children.Add(DetailBiosNotes);

        var biosActions = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 6, 0, 0)
        };
        biosDetails.Children.Add(biosActions);

        UseBios1Button = ActionButton("UseBios1Button", "Use as BIOS1", OnUseBios1, false, "Set this image as the primary BIOS.");
        biosActions.Children.Add(UseBios1Button);
        UseBios2Button = ActionButton("UseBios2Button", "Use as BIOS2 / font", OnUseBios2, false, "Set this image as the optional secondary or Kanji ROM.");
        biosActions.Children.Add(UseBios2Button);
        AssignBiosButton = ActionButton("AssignBiosButton", "Assign to Current Game", OnAssignBios, false, "Pin the current game to this BIOS MD5.");
        biosActions.Children.Add(AssignBiosButton);
        ClearBiosAssignmentButton = ActionButton("ClearBiosAssignmentButton", "Clear Game Assignment", OnClearBiosAssignment, false, "Return the current game to automatic BIOS selection.");
        biosActions.Children.Add(ClearBiosAssignmentButton);
        OpenBiosFolderButton = ActionButton("OpenBiosFolderButton", "Open Folder", OnOpenBiosFolder, true, "Open the BIOS folder in the file manager.");
        biosActions.Children.Add(OpenBiosFolderButton);

        BiosStatusText = StatusText("BiosStatusText", "Result of the most recent BIOS operation.");
        biosGrid.Children.Add(BiosStatusText);

        // NVRAM tab
        var nvramTab = new TabItem { Header = "NVRAM images" };
        ToolTip.SetTip(nvramTab, "Inspect, back up, import, reset, or delete saved NVRAM volumes.");
        tabs.Items.Add(nvramTab);

        var nvramGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(0, 8, 0, 8)
        };
        nvramTab.Content = nvramGrid;

        var nvramToolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 4)
        };
        Grid.SetRow(nvramToolbar, 0);
        nvramGrid.Children.Add(nvramToolbar);

        nvramToolbar.Children.Add(FolderLabel());
        NvramFolderBox = Register("NvramFolderBox", new TextBox { VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(NvramFolderBox, 1);
        ToolTip.SetTip(NvramFolderBox, "Root directory that owns shared and per-game NVRAM images.");
        nvramToolbar.Children.Add(NvramFolderBox);
        nvramToolbar.Children.Add(ToolbarButton(2, "Browse...", OnBrowseNvramFolderAsync, "Choose the NVRAM root folder."));
        nvramToolbar.Children.Add(ToolbarButton(3, "Refresh", OnRefreshNvram, "Re-scan the NVRAM layout."));
        nvramToolbar.Children.Add(ToolbarButton(4, "Backup All...", OnBackupAllNvramAsync, "Copy every recognized NVRAM image into a backup folder."));

        NvramSummaryText = SummaryText("NvramSummaryText", "Number of recognized images and their validation state.");
        nvramGrid.Children.Add(NvramSummaryText);

        var nvramBody = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,340"),
            Margin = new Thickness(0, 4, 0, 4)
        };
        Grid.SetRow(nvramBody, 2);
        nvramGrid.Children.Add(nvramBody);

        NvramList = Register("NvramList", new ListBox
        {
            ItemTemplate = new FuncDataTemplate(typeof(NvramInventoryEntry), (_, _) => BuildNvramEntryRow())
        });
        Grid.SetColumn(NvramList, 0);
        NvramList.SelectionChanged += OnNvramSelectionChanged;
        ToolTip.SetTip(NvramList, "Recognized NVRAM images. Select one to inspect or manage it.");
        nvramBody.Children.Add(NvramList);

        var nvramDetails = new StackPanel { Spacing = 8 };
        nvramBody.Children.Add(DetailBorder(nvramDetails));

        DetailNvramTitle = Register("DetailNvramTitle", new TextBlock
        {
            Text = "Select an NVRAM image",
            TextWrapping = TextWrapping.Wrap
        });
        DetailNvramTitle.Classes.Add("sectionTitle");
        nvramDetails.Children.Add(DetailNvramTitle);

        var nvramFields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto")
        };
        nvramDetails.Children.Add(nvramFields);

        nvramFields.Children.Add(FieldLabel(0, "Mode"));
        DetailNvramMode = FieldValue("DetailNvramMode", 0, false);
        nvramFields.Children.Add(DetailNvramMode);
        nvramFields.Children.Add(FieldLabel(1, "Version"));
        DetailNvramVersion = FieldValue("DetailNvramVersion", 1, false);
        nvramFields.Children.Add(DetailNvramVersion);
        nvramFields.Children.Add(FieldLabel(2, "Game"));
        DetailNvramGame = FieldValue("DetailNvramGame", 2, true);
        nvramFields.Children.Add(DetailNvramGame);
        nvramFields.Children.Add(FieldLabel(3, "Size"));
        DetailNvramSize = FieldValue("DetailNvramSize", 3, false);
        nvramFields.Children.Add(DetailNvramSize);
        nvramFields.Children.Add(FieldLabel(4, "Modified"));
        DetailNvramModified = FieldValue("DetailNvramModified", 4, false);
        nvramFields.Children.Add(DetailNvramModified);
        nvramFields.Children.Add(FieldLabel(5, "State"));
        DetailNvramState = FieldValue("DetailNvramState", 5, true);
        nvramFields.Children.Add(DetailNvramState);

        DetailNvramPath = Register("DetailNvramPath", new TextBlock
        {
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        });
        nvramDetails.Children.Add(DetailNvramPath);

        var nvramActions = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 6, 0, 0)
        };
        nvramDetails.Children.Add(nvramActions);

        BackupNvramButton = ActionButton("BackupNvramButton", "Backup Selected...", OnBackupNvramAsync, false, "Write a copy of the selected image to a file.");
        nvramActions.Children.Add(BackupNvramButton);
        ImportNvramButton = ActionButton("ImportNvramButton", "Import Into Selected...", OnImportNvramAsync, false, "Replace the selected image with a validated 32 KB file.");
        nvramActions.Children.Add(ImportNvramButton);
        ResetNvramButton = ActionButton("ResetNvramButton", "Reset Selected", OnResetNvram, false, "Replace the selected image with a fresh NVRAM volume. Click again to confirm.");
        nvramActions.Children.Add(ResetNvramButton);
        DeleteNvramButton = ActionButton("DeleteNvramButton", "Delete Selected", OnDeleteNvram, false, "Delete the selected image. Click again to confirm.");
        nvramActions.Children.Add(DeleteNvramButton);
        OpenNvramFolderButton = ActionButton("OpenNvramFolderButton", "Open Folder", OnOpenNvramFolder, true, "Open the NVRAM root folder in the file manager.");
        nvramActions.Children.Add(OpenNvramFolderButton);

        NvramStatusText = StatusText("NvramStatusText", "Result of the most recent NVRAM operation.");
        nvramGrid.Children.Add(NvramStatusText);

        // Footer
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        FooterText = Register("FooterText", new TextBlock
        {
            Opacity = 0.65,
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(FooterText, 0);
        ToolTip.SetTip(FooterText, "BIOS and NVRAM manager status.");
        footer.Children.Add(FooterText);

        var closeButton = new Button
        {
            Content = "Close",
            IsDefault = true
        };
        Grid.SetColumn(closeButton, 1);
        closeButton.Click += OnClose;
        ToolTip.SetTip(closeButton, "Apply the selected BIOS/NVRAM settings and close.");
        footer.Children.Add(closeButton);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}

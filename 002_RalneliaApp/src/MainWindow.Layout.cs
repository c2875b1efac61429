/*
 * Builds the window's whole visual tree in code: a four-column root grid holds a sidebar, the
 * content area (a page host and the project shelf stacked in one cell), a thin divider and a
 * detail drawer, with a toast overlaid on the content column. Every control is a readonly field
 * created with the window, so other members can reach it by name. BuildLayout nests those fields,
 * hooks their events to the class's handlers, and then sets fixed texts, sizes and the starting
 * state, with the drawer closed and the toast hidden.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace Ralnelia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created when the window is constructed, so they exist before BuildLayout runs; being
    /// readonly, each control instance stays the same and only its properties and children change.
    /// </summary>
    internal readonly Grid RootGrid = new();
    /// <summary>
    /// The four column definitions are added to RootGrid in this order, so they become columns 0 to
    /// 3.
    /// </summary>
    internal readonly ColumnDefinition SidebarColumn = new();
    internal readonly ColumnDefinition ContentColumn = new();
    internal readonly ColumnDefinition DrawerLineColumn = new();
    internal readonly ColumnDefinition DrawerColumn = new();
    internal readonly Border SidebarHost = new();
    internal readonly Grid ContentArea = new();
    /// <summary>
    /// PageHost and ShelfView share ContentArea's single cell; ShelfView is added later, so it
    /// draws above PageHost wherever both are visible.
    /// </summary>
    internal readonly ContentControl PageHost = new();
    internal readonly DockPanel ShelfView = new();
    internal readonly ContentControl ModeToggleHost = new();
    internal readonly Button ArchiveAllButton = new();
    internal readonly TextBlock SelectionHint = new();
    internal readonly TextBlock ListTitle = new();
    internal readonly TextBlock ListCount = new();
    internal readonly DockPanel FilterBar = new();
    internal readonly ContentControl SortHost = new();
    internal readonly StackPanel FilterChips = new();
    /// <summary>
    /// ShelfEmpty, ShelfScroll and ProjectTableHost are stacked in one grid cell, so they overlap
    /// rather than sit side by side.
    /// </summary>
    internal readonly StackPanel ShelfEmpty = new();
    internal readonly TextBlock ShelfEmptyTitle = new();
    internal readonly TextBlock ShelfEmptyDetail = new();
    internal readonly Button ShelfEmptyNew = new();
    internal readonly ScrollViewer ShelfScroll = new();
    internal readonly WrapPanel ShelfPanel = new();
    internal readonly ContentControl ProjectTableHost = new();
    internal readonly Border DrawerLine = new();
    internal readonly DockPanel DrawerHost = new();
    internal readonly Button BackButton = new();
    internal readonly Button CloseDrawerButton = new();
    internal readonly Button ExpandButton = new();
    internal readonly Button MoreButton = new();
    internal readonly StackPanel MultiPanel = new();
    internal readonly ScrollViewer Detail = new();
    internal readonly Border LabelCard = new();
    internal readonly Button TagChip = new();
    internal readonly ToggleButton StarButton = new();
    internal readonly TextBox NameBox = new();
    internal readonly TextBlock CourseLine = new();
    internal readonly DockPanel MetaLine = new();
    internal readonly Button ProgressButton = new();
    internal readonly ProgressBar ProgressBar = new();
    internal readonly StackPanel DeadlineRow = new();
    internal readonly Button DeadlineIcon = new();
    internal readonly TextBlock DeadlineLabel = new();
    internal readonly Button DeadlineChip = new();
    internal readonly TextBlock DeadlineLeft = new();
    internal readonly WrapPanel JoinRow = new();
    internal readonly Button JoinScheduleButton = new();
    internal readonly Button JoinCheckInButton = new();
    internal readonly StackPanel StatusFooter = new();
    internal readonly Border StatusDivider = new();
    internal readonly Button PrimaryButton = new();
    internal readonly Button FolderActionButton = new();
    /// <summary>
    /// The three Runs sit inside one TextBlock, so label, text and detail flow as one line of text.
    /// </summary>
    internal readonly Run StatusLabel = new();
    internal readonly Run StatusText = new();
    internal readonly Run StatusDetail = new();
    internal readonly StackPanel CheckInSection = new();
    internal readonly TextBlock ItemsSummary = new();
    internal readonly TextBlock ItemsTitle = new();
    internal readonly TextBlock ReadOnlyHint = new();
    internal readonly Border CueCard = new();
    internal readonly DataGrid CueGrid = new();
    internal readonly DockPanel CueFooter = new();
    internal readonly StackPanel FeeFooter = new();
    internal readonly TextBlock FeeSummary = new();
    internal readonly TextBlock FeeOwed = new();
    internal readonly Button SettleButton = new();
    internal readonly Button AddCueButton = new();
    internal readonly Button CourseButton = new();
    internal readonly ContentControl FilesHost = new();
    internal readonly Button AddNotesButton = new();
    internal readonly Button NotesView = new();
    internal readonly TextBlock NotesText = new();
    internal readonly StackPanel NotesEditor = new();
    internal readonly TextBox NotesBox = new();
    internal readonly Expander LogExpander = new();
    internal readonly DockPanel LogAddRow = new();
    internal readonly Button LogAddButton = new();
    internal readonly TextBox LogInput = new();
    internal readonly StackPanel LogPanel = new();
    internal readonly StackPanel DeletedActions = new();
    internal readonly Button RestoreButton = new();
    internal readonly Button PurgeButton = new();
    internal readonly Border Toast = new();
    internal readonly TextBlock ToastText = new();
    internal readonly Button ToastUndo = new();

    /// <summary>
    /// Builds a text column bound to path; width counts as pixels unless star is set. For example,
    /// width 80 gives an 80-unit column, while width 2 with star takes two shares of the grid's
    /// leftover width. Columns cannot be dragged to a new position.
    /// </summary>
    internal static DataGridTextColumn TextColumn(string header, string path, double width,
                                                  bool readOnly = false, bool star = false) => new()
    {
        Header = header,
        Binding = new Binding(path),
        Width = star ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width),
        IsReadOnly = readOnly,
        CanUserReorder = false,
        ElementStyle = CellText(false, TextAlignment.Left, null),
        EditingElementStyle = CellEditor(),
    };

    /// <summary>
    /// Sets the attached Dock value and returns the same element, so a control can be docked inline
    /// inside Add calls and collection initializers; the value only takes effect once the parent is
    /// a DockPanel.
    /// </summary>
    static T Docked<T>(T element, Dock dock) where T : UIElement
    {
        DockPanel.SetDock(element, dock);
        return element;
    }

    /// <summary>
    /// Runs in three phases: nesting the tree, hooking events, then fixed settings. A second call
    /// would fail, because WPF refuses to add an element that already has a parent.
    /// </summary>
    void BuildLayout()
    {
        RootGrid.ColumnDefinitions.Add(SidebarColumn);
        RootGrid.ColumnDefinitions.Add(ContentColumn);
        RootGrid.ColumnDefinitions.Add(DrawerLineColumn);
        RootGrid.ColumnDefinitions.Add(DrawerColumn);
        // The indexes match the order in which the columns were added: sidebar, content, divider,
        // drawer.
        Grid.SetColumn(SidebarHost, 0);
        Grid.SetColumn(ContentArea, 1);
        Grid.SetColumn(DrawerLine, 2);
        Grid.SetColumn(DrawerHost, 3);
        // The toast shares column 1 with ContentArea and is added last, so it paints over the
        // content.
        Grid.SetColumn(Toast, 1);
        RootGrid.Children.Add(SidebarHost);
        RootGrid.Children.Add(ContentArea);
        RootGrid.Children.Add(DrawerLine);
        RootGrid.Children.Add(DrawerHost);
        RootGrid.Children.Add(Toast);

        ContentArea.Children.Add(PageHost);
        ContentArea.Children.Add(ShelfView);

        // DockPanel gives space in child order, so this header row sits above the filter bar
        // docked next.
        ShelfView.Children.Add(Docked(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { ModeToggleHost, ArchiveAllButton, SelectionHint, ListTitle, ListCount },
        }, Dock.Top));
        // SortHost is docked right first, so FilterChips, as the last child, fills the width that
        // remains.
        FilterBar.Children.Add(Docked(SortHost, Dock.Right));
        FilterBar.Children.Add(FilterChips);
        ShelfView.Children.Add(Docked(FilterBar, Dock.Top));
        ShelfEmpty.Children.Add(ShelfEmptyTitle);
        ShelfEmpty.Children.Add(ShelfEmptyDetail);
        ShelfEmpty.Children.Add(ShelfEmptyNew);
        ShelfScroll.Content = ShelfPanel;
        // As the last child of ShelfView, this grid fills the space below the two top bars.
        ShelfView.Children.Add(new Grid { Children = { ShelfEmpty, ShelfScroll, ProjectTableHost } });

        DrawerHost.Children.Add(Docked(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { BackButton, CloseDrawerButton, ExpandButton, MoreButton },
        }, Dock.Top));
        // Detail is the last child, so it takes all the drawer height left below the toolbar and
        // MultiPanel.
        DrawerHost.Children.Add(Docked(MultiPanel, Dock.Top));
        DrawerHost.Children.Add(Detail);

        // The button keeps its own width on the left and the bar stretches over the rest of the
        // line.
        MetaLine.Children.Add(Docked(ProgressButton, Dock.Left));
        MetaLine.Children.Add(ProgressBar);
        DeadlineRow.Orientation = Orientation.Horizontal;
        DeadlineRow.Children.Add(DeadlineIcon);
        DeadlineRow.Children.Add(DeadlineLabel);
        DeadlineRow.Children.Add(DeadlineChip);
        DeadlineRow.Children.Add(DeadlineLeft);
        JoinRow.Children.Add(JoinScheduleButton);
        JoinRow.Children.Add(JoinCheckInButton);
        // The stack's children appear top to bottom in this order.
        LabelCard.Child = new StackPanel
        {
            Children = { TagChip, StarButton, NameBox, CourseLine, MetaLine, DeadlineRow, JoinRow },
        };

        StatusFooter.Children.Add(StatusDivider);
        StatusFooter.Children.Add(PrimaryButton);
        StatusFooter.Children.Add(FolderActionButton);
        StatusFooter.Children.Add(new TextBlock { Inlines = { StatusLabel, StatusText, StatusDetail } });

        FeeFooter.Children.Add(FeeSummary);
        FeeFooter.Children.Add(FeeOwed);
        FeeFooter.Children.Add(SettleButton);
        CueFooter.Children.Add(Docked(FeeFooter, Dock.Left));
        CueFooter.Children.Add(Docked(CourseButton, Dock.Right));
        CueFooter.Children.Add(Docked(AddCueButton, Dock.Right));
        // The footer is docked before the grid, so CueGrid, the last child, gets whatever height
        // the footer leaves.
        CueCard.Child = new DockPanel { Children = { Docked(CueFooter, Dock.Bottom), CueGrid } };
        // The items have their own stack: BuildCheckInSection clears and hides CheckInSection.
        var items = new StackPanel { Children = { ItemsSummary, ItemsTitle, ReadOnlyHint, CueCard } };

        NotesView.Content = NotesText;
        // A local button rather than a field; its Click handler is the only hook to it.
        var notesDone = new Button();
        NotesEditor.Children.Add(NotesBox);
        NotesEditor.Children.Add(notesDone);

        LogAddRow.Children.Add(Docked(LogAddButton, Dock.Right));
        LogAddRow.Children.Add(LogInput);
        LogExpander.Content = new StackPanel { Children = { LogAddRow, LogPanel } };

        DeletedActions.Children.Add(RestoreButton);
        DeletedActions.Children.Add(PurgeButton);

        // The order of these children is the vertical order of the sections in the drawer.
        Detail.Content = new StackPanel
        {
            Children =
            {
                LabelCard, StatusFooter, CheckInSection, items, FilesHost, AddNotesButton,
                NotesView, NotesEditor, LogExpander, DeletedActions,
            },
        };

        Toast.Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { ToastText, ToastUndo } };

        // Makes RootGrid, and so the whole tree built above, the window's content.
        Content = RootGrid;

        ArchiveAllButton.Click += ArchiveAll_Click;
        ShelfEmptyNew.Click += NewProject_Click;
        ShelfScroll.MouseLeftButtonDown += ShelfScroll_MouseLeftButtonDown;
        // Back and close both end up in the same handler.
        BackButton.Click += CloseDrawer_Click;
        CloseDrawerButton.Click += CloseDrawer_Click;
        ExpandButton.Click += Expand_Click;
        MoreButton.Click += More_Click;
        Detail.DragOver += Detail_DragOver;
        Detail.Drop += Detail_Drop;
        TagChip.Click += ProjectSettings_Click;
        StarButton.Click += Star_Click;
        NameBox.LostFocus += NameBox_LostFocus;
        NameBox.KeyDown += NameBox_KeyDown;
        ProgressButton.Click += ProgressButton_Click;
        // Both the icon and the chip open the same deadline handler.
        DeadlineIcon.Click += DeadlineChip_Click;
        DeadlineChip.Click += DeadlineChip_Click;
        JoinScheduleButton.Click += JoinSchedule_Click;
        JoinCheckInButton.Click += JoinCheckIn_Click;
        PrimaryButton.Click += PrimaryButton_Click;
        FolderActionButton.Click += FolderAction_Click;
        CueCard.SizeChanged += CueCard_SizeChanged;
        CueGrid.CellEditEnding += CueGrid_CellEditEnding;
        CueGrid.BeginningEdit += CueGrid_BeginningEdit;
        CueGrid.MouseDoubleClick += CueGrid_MouseDoubleClick;
        CueGrid.ColumnReordered += CueGrid_ColumnReordered;
        CueGrid.PreviewMouseLeftButtonDown += CueGrid_PreviewMouseLeftButtonDown;
        CueGrid.PreviewMouseMove += CueGrid_PreviewMouseMove;
        CueGrid.PreviewKeyDown += CueGrid_PreviewKeyDown;
        CueGrid.ContextMenuOpening += CueGrid_ContextMenuOpening;
        CueGrid.PreviewMouseWheel += CueGrid_PreviewMouseWheel;
        CueGrid.DragOver += CueGrid_DragOver;
        CueGrid.DragLeave += CueGrid_DragLeave;
        CueGrid.Drop += CueGrid_Drop;
        SettleButton.Click += Settle_Click;
        AddCueButton.Click += AddCue_Click;
        CourseButton.Click += CourseSettings_Click;
        // Both the add button and the notes view start editing.
        AddNotesButton.Click += EditNotes_Click;
        NotesView.Click += EditNotes_Click;
        NotesBox.LostFocus += NotesBox_LostFocus;
        notesDone.Click += NotesDone_Click;
        LogAddButton.Click += LogAdd_Click;
        LogInput.KeyDown += LogInput_KeyDown;
        RestoreButton.Click += Restore_Click;
        PurgeButton.Click += Purge_Click;

        // What a XAML would have carried: the window's size, fixed button texts and glyphs, the
        // grid's own settings and the state before the first reload. Texts that depend on the
        // project are set in ReloadDetail instead.
        Width = 1200;
        Height = 780;
        // Resizing stops at these bounds, so the window never shrinks below 560 by 420.
        MinWidth = 560;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The sidebar opens at its expanded width.
        SidebarColumn.Width = new GridLength(SidebarView.ExpandedWidth);
        // With both drawer columns at zero width and DrawerHost collapsed, the drawer starts
        // closed and the content column, at its default star width, takes all remaining space.
        DrawerLineColumn.Width = DrawerColumn.Width = new GridLength(0);
        DrawerHost.Visibility = Visibility.Collapsed;
        // A resource reference instead of a fixed brush, so the divider follows the LineBrush
        // resource when it changes at runtime.
        DrawerLine.SetResourceReference(Border.BackgroundProperty, "LineBrush");

        ArchiveAllButton.Content = "全部归档…";
        FilterChips.Orientation = Orientation.Horizontal;
        // PlusLabel gives this button its content instead of a bare string.
        ShelfEmptyNew.Content = PlusLabel("新建项目");
        ShelfScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        CloseDrawerButton.Content = Ui.Glyph("\uE711", 11);
        CloseDrawerButton.ToolTip = "关闭";
        ExpandButton.FontFamily = Ui.IconFont;        // its content is a bare glyph string
        MoreButton.Content = Ui.Glyph("\uE712", 13);
        MoreButton.ToolTip = "更多";
        Detail.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Detail.AllowDrop = true;                      // links dragged in from a browser
        // MultiPanel and Detail both start collapsed, so the drawer has no content until one is
        // shown.
        MultiPanel.Visibility = Detail.Visibility = Visibility.Collapsed;

        ProgressButton.Content = Ui.Glyph("\uE713", 12);
        // Progress is 0 to 1.
        ProgressBar.Maximum = 1;
        // A thin 4-unit strip rather than the default bar height.
        ProgressBar.Height = 4;
        DeadlineIcon.Content = Ui.Glyph("\uE7C1", 12);
        JoinScheduleButton.Content = "加入日程";
        JoinCheckInButton.Content = "加入打卡";
        StatusDivider.Height = 1;

        ReadOnlyHint.TextWrapping = TextWrapping.Wrap;
        // With generation off, the grid only has the columns added to it; CanUserAddRows false
        // removes the blank placeholder row at the bottom.
        CueGrid.AutoGenerateColumns = false;
        CueGrid.CanUserAddRows = false;
        // Only column headers show, with no row header strip on the left.
        CueGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        CueGrid.AllowDrop = true;                     // rows dragged by their grip
        // Filled each time it opens, by CueGrid_ContextMenuOpening.
        CueGrid.ContextMenu = new ContextMenu();
        // Fee summary, amount owed and the settle button sit side by side.
        FeeFooter.Orientation = Orientation.Horizontal;
        CourseButton.Content = "课程设置";

        AddNotesButton.Content = PlusLabel("添加备注");
        NotesText.TextWrapping = TextWrapping.Wrap;
        // Enter inserts a line break in the notes instead of being left to the window.
        NotesBox.AcceptsReturn = true;
        NotesBox.TextWrapping = TextWrapping.Wrap;
        notesDone.Content = "完成";
        // The notes editor starts hidden, so the read-only NotesView is what shows at first.
        NotesEditor.Visibility = Visibility.Collapsed;
        LogAddButton.Content = "记一条";
        DeletedActions.Orientation = Orientation.Horizontal;
        // The restore and purge actions start hidden.
        DeletedActions.Visibility = Visibility.Collapsed;
        RestoreButton.Content = "恢复";
        PurgeButton.Content = "永久删除…";

        // The toast floats at the bottom of the content column instead of filling it.
        Toast.HorizontalAlignment = HorizontalAlignment.Center;
        Toast.VerticalAlignment = VerticalAlignment.Bottom;
        // Keeps the toast 24 units above the bottom edge of the content column.
        Toast.Margin = new Thickness(0, 0, 0, 24);
        Toast.Padding = new Thickness(14, 8, 10, 8);
        Toast.CornerRadius = new CornerRadius(8);
        // Like the divider, the background follows the Bg3 resource at runtime.
        Toast.SetResourceReference(Border.BackgroundProperty, "Bg3");
        // The toast starts hidden.
        Toast.Visibility = Visibility.Collapsed;
        ToastText.VerticalAlignment = VerticalAlignment.Center;
        ToastUndo.Content = "撤销";
        // Puts a 12-unit gap between the message and the undo button.
        ToastUndo.Margin = new Thickness(12, 0, 0, 0);
    }
}

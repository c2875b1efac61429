/*
 * Builds the cue grid's columns for a project and supplies the styles, cell templates and stage
 * menu those columns use. BuildColumns clears the grid and adds columns left to right: an optional
 * drag grip, an optional number column, the title, a note-icon column unless note is a column of
 * its own, the configurable middle columns in columns.Middle order, then the stage, optional fee
 * and paid, and delete columns. Only the middle columns are made reorderable and recorded in
 * _columnKeys against their token. Template cells bind to CueRow properties, and the stage cell
 * opens StageMenu, which routes a stage change through Edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Ralnelia.Core;
using Ralnelia.Core.Model;
using Point = System.Windows.Point;

namespace Ralnelia.App;

public partial class MainWindow
{
    /// <summary>
    /// Safe to call again on every rebuild: the grid, _columnKeys and _handleColumn are reset
    /// first, so nothing from an earlier layout survives, and _handleColumn stays null when
    /// canReorder is false.
    /// </summary>
    private void BuildColumns(Project p, CueColumns columns, bool canReorder)
    {
        CueGrid.Columns.Clear();
        _columnKeys.Clear();
        _handleColumn = null;
        // Editing is off when the repository is read-only or the project is deleted; this flag is
        // passed to the note, stage, paid and delete columns.
        var editable = !App.Repo.IsReadOnly && !p.IsDeleted;

        // Text-editable middle columns, keyed by their column token.
        void AddMiddle(string key)
        {
            switch (key)
            {
                case "schedule":
                    var schedule = TextColumn(columns.Title(key), "Schedule", 150, true, false);
                    // Basing the style on the grid's CellStyle keeps the shared cell look and adds
                    // only a tooltip, a hand cursor and a left-button-up handler that goes to
                    // ScheduleCell_Click.
                    schedule.CellStyle = new Style(typeof(DataGridCell), CueGrid.CellStyle)
                    {
                        Setters = { new Setter(ToolTipProperty, "点一下排日期"),
                                    new Setter(CursorProperty, System.Windows.Input.Cursors.Hand),
                                    new EventSetter(UIElement.MouseLeftButtonUpEvent,
                                                    new MouseButtonEventHandler(ScheduleCell_Click)) },
                    };
                    CueGrid.Columns.Add(schedule);
                    break;
                case "duration":
                    CueGrid.Columns.Add(TextColumn(columns.Title(key), "Duration", 72, false, false));
                    break;
                case "done":
                    CueGrid.Columns.Add(TextColumn(columns.Title(key), "Done", 64, true, false));
                    break;
                case "person":
                    CueGrid.Columns.Add(TextColumn(columns.Title(key), "Person", 1, false, true));
                    break;
                case "place":
                    CueGrid.Columns.Add(TextColumn(columns.Title(key), "Place", 1, false, true));
                    break;
                case "version":
                    CueGrid.Columns.Add(TextColumn(columns.Title(key), "Version", 52, true, false));
                    break;
                case "note":
                    CueGrid.Columns.Add(TextColumn(columns.Title(key), "Note", 2, false, true));
                    break;
                default:
                    // When the token names no custom column, Custom returns nothing and no column
                    // is added; the loop below checks the column count for exactly this case.
                    if (columns.Custom(key) is { } col)
                    {
                        // Bracket the id since ids may contain dots.
                        var path = "[" + CueRow.CustomKey(col.Id) + "]";
                        if (col.Kind == "check")
                        {
                            // PropertyChanged pushes each tick to the row at once instead of
                            // waiting for the cell edit to be committed.
                            CueGrid.Columns.Add(new DataGridCheckBoxColumn
                            {
                                Header = col.Name,
                                Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                                Width = new DataGridLength(64),
                            });
                            // Leaves the switch so a check column never also gets a text column.
                            break;
                        }
                        var custom = TextColumn(col.Name, path, col.Kind == "text" ? 1.5 : 96, false, col.Kind == "text");
                        // Date columns get only a tooltip on top of the shared cell style, and
                        // number columns only right-aligned display text; every other kind keeps
                        // what TextColumn gives it.
                        if (col.Kind == "date")
                            custom.CellStyle = new Style(typeof(DataGridCell), CueGrid.CellStyle)
                            {
                                Setters = { new Setter(ToolTipProperty, "按 2026-10-25 这样填") },
                            };
                        if (col.Kind == "number")
                            custom.ElementStyle = new Style(typeof(TextBlock))
                            {
                                Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) },
                            };
                        CueGrid.Columns.Add(custom);
                    }
                    break;
            }
        }

        // Widgets that always sit hard-right, whichever order the columns are in.
        void AddFixedEnd()
        {
            // The stage column and the delete column are always added, with delete last; fee and
            // paid appear only when their flags are set.
            CueGrid.Columns.Add(StageColumn(p, editable));
            if (columns.ShowFee)
            {
                var fee = TextColumn(columns.Title("fee"), "Fee", 76, false, false);
                // For example, CellText(mono: true, align: Right) yields five setters: centred
                // vertically, ellipsis trimming, right alignment, the mono font and size 11.
                fee.ElementStyle = CellText(mono: true, align: TextAlignment.Right);
                CueGrid.Columns.Add(fee);
            }
            if (columns.ShowPaid)
                CueGrid.Columns.Add(PaidColumn(p, columns.Title("paid"), editable));
            CueGrid.Columns.Add(DeleteColumn(p, editable));
        }

        // Grip + Title stay anchored left; the middle columns can be dragged about.
        if (canReorder)
        {
            // Built as a factory rather than a control because each row's cell needs its own
            // instance of the grip.
            var grip = new FrameworkElementFactory(typeof(TextBlock));
            grip.SetValue(TextBlock.TextProperty, "\uE700");
            grip.SetValue(TextBlock.FontFamilyProperty, Ui.IconFont);
            grip.SetValue(TextBlock.FontSizeProperty, 9d);
            grip.SetValue(TextBlock.ForegroundProperty, Theme.Text3);
            grip.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            grip.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            grip.SetValue(FrameworkElement.CursorProperty, Cursors.SizeAll);
            // A transparent background, unlike a null one, lets the whole box catch the mouse, not
            // just the glyph's strokes.
            grip.SetValue(TextBlock.BackgroundProperty, Brushes.Transparent);
            grip.SetValue(ToolTipProperty, "拖动排序（Alt+↑ / Alt+↓ 也行）；选中几条一起拖");
            // The grip appears only on a hovered or selected row and cannot be hit while hidden.
            grip.SetValue(StyleProperty, HoverOnly(typeof(TextBlock)));

            // Fixed width, not reorderable or resizable, so the grip column stays first and keeps
            // its size.
            _handleColumn = new DataGridTemplateColumn
            {
                Header = "", Width = new DataGridLength(18), IsReadOnly = true,
                CanUserReorder = false, CanUserResize = false,
                CellTemplate = new DataTemplate { VisualTree = grip },
            };
            CueGrid.Columns.Add(_handleColumn);
        }

        if (columns.ShowNumber)
        {
            var number = TextColumn(columns.Title("number"), "Number", 44, false, false);
            // The number is monospaced, centred and drawn in the accent colour.
            number.ElementStyle = CellText(mono: true, align: TextAlignment.Center, Theme.Accent);
            CueGrid.Columns.Add(number);
        }

        // The title header is fixed text rather than coming from columns.Title.
        var title = TextColumn("名称", "Title", 2, false, true);
        title.ElementStyle = CellText();   // vertically centred, ellipsis
        // The trigger is added after the base setters; while the row's IsDone is true it overrides
        // the foreground with Theme.Text2.
        title.ElementStyle.Triggers.Add(new DataTrigger          // completed → muted
        {
            Binding = new Binding("IsDone"), Value = true,
            Setters = { new Setter(TextBlock.ForegroundProperty, Theme.Text2) },
        });
        CueGrid.Columns.Add(title);

        // The note icon column, unless the note is shown as a column of its own.
        if (!columns.Keys.Contains("note"))
            CueGrid.Columns.Add(NoteColumn(editable));

        foreach (var key in columns.Middle)
        {
            // Comparing counts before and after tells whether AddMiddle actually added a column.
            int before = CueGrid.Columns.Count;
            AddMiddle(key);
            // AddMiddle adds nothing when a custom column no longer exists; then there
            // is nothing to drag or reset.
            if (CueGrid.Columns.Count > before)
            {
                // Index ^1 is the column AddMiddle just appended.
                var header = CueGrid.Columns[^1];
                header.CanUserReorder = true;     // middle only — fixed columns stay put
                _columnKeys[header] = key;        // the stable token survives renames
            }
        }

        // Added last so the fixed end columns always follow every middle column.
        AddFixedEnd();
    }

    // Shared cell look: vertically centred, trims with an ellipsis rather than overflowing.
    private static Style CellText(bool mono = false,
        TextAlignment align = TextAlignment.Left, Brush? brush = null)
    {
        // Each call returns a new Style, so callers such as the title column can add triggers to
        // theirs without touching other columns.
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, align));
        if (mono) { style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Ui.Mono)); style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 11.0)); }
        if (brush is not null) style.Setters.Add(new Setter(TextBlock.ForegroundProperty, brush));
        return style;
    }

    // The borderless box that swaps in while a cell is being edited: transparent,
    // no border or padding, text and caret in the theme colours.
    private static Style CellEditor()
    {
        // Zero padding, zero border and zero minimum height let the editor fit inside the row
        // without changing its height.
        var style = new Style(typeof(TextBox));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Text));
        style.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, Theme.Accent));
        return style;
    }

    /// <summary>
    /// Hidden until its row is hovered or selected. Hit-testing is off while
    /// hidden, so an invisible control never catches the row's clicks.
    /// </summary>
    private static Style HoverOnly(Type type, Style? basedOn = null)
    {
        // basedOn lets callers stack the hover behaviour on an existing style, as NoteColumn does
        // with the Plain style.
        var style = new Style(type, basedOn);
        style.Setters.Add(new Setter(UIElement.OpacityProperty, 0.0));
        style.Setters.Add(new Setter(UIElement.IsHitTestVisibleProperty, false));
        // Level 1 finds the nearest DataGridRow above the element, so each cell reacts to its own
        // row only.
        var source = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1);
        // One trigger per flag: either hovering or selecting the row makes the element visible and
        // clickable; both set the same values, so they never conflict.
        foreach (var flag in new[] { nameof(DataGridRow.IsMouseOver), nameof(DataGridRow.IsSelected) })
            style.Triggers.Add(new DataTrigger
            {
                Binding = new Binding(flag) { RelativeSource = source }, Value = true,
                Setters = { new Setter(UIElement.OpacityProperty, 1.0),
                            new Setter(UIElement.IsHitTestVisibleProperty, true) },
            });
        return style;
    }

    /// <summary>
    /// Returns a factory for a small square button; click receives the row and the concrete button,
    /// for callers that need an anchor.
    /// </summary>
    private FrameworkElementFactory GlyphButton(Action<CueRow, Button> click, string tip, double size = 11)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        // The Plain style is a starting point; NoteColumn later replaces it with a style based on
        // Plain.
        button.SetValue(StyleProperty, FindResource("Plain"));
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        // A path-less binding takes the template's data context, which is the button's Content, so
        // the glyph shows whatever the caller binds Content to.
        glyph.SetBinding(TextBlock.TextProperty, new Binding());        // the row's glyph string
        glyph.SetValue(TextBlock.FontFamilyProperty, Ui.IconFont);
        glyph.SetValue(TextBlock.FontSizeProperty, size);
        button.SetValue(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = glyph });
        button.SetValue(WidthProperty, 22d);
        button.SetValue(HeightProperty, 22d);
        button.SetValue(ToolTipProperty, tip);
        // Not focusable, so clicking the button leaves keyboard focus in the grid.
        button.SetValue(FocusableProperty, false);
        button.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, e) =>
        {
            // Marking the click handled keeps it from bubbling further up to ancestors such as the
            // row or grid.
            e.Handled = true;
            // Nothing runs unless the button's DataContext is a CueRow.
            if (s is Button { DataContext: CueRow row } b) click(row, b);
        }));
        return button;
    }

    private DataGridTemplateColumn NoteColumn(bool editable)
    {
        // The button is still shown and clickable on a read-only project; the click just does
        // nothing then.
        var icon = GlyphButton((row, _) => { if (editable) EditNote(row.Id); }, "备注", 10);
        icon.SetBinding(ContentControl.ContentProperty, new Binding("NoteGlyph"));
        icon.SetBinding(ToolTipProperty, new Binding("NoteTip"));
        // Plain and quiet by default, always shown and in accent once the row has a note.
        var style = HoverOnly(typeof(Button), (Style)FindResource("Plain"));
        // Theme.Text3 is the quiet default foreground until the HasNote trigger applies.
        style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Text3));
        style.Triggers.Add(new DataTrigger
        {
            Binding = new Binding("HasNote"), Value = true,
            Setters = { new Setter(UIElement.OpacityProperty, 1.0),               // above HoverOnly's trigger
                        new Setter(UIElement.IsHitTestVisibleProperty, true),
                        new Setter(Control.ForegroundProperty, Theme.Accent) },
        });
        // Setting the style again replaces the Plain style GlyphButton set on the factory.
        icon.SetValue(StyleProperty, style);
        return new DataGridTemplateColumn
        {
            Header = "", Width = new DataGridLength(26), IsReadOnly = true,
            CanUserReorder = false, CanUserResize = false,
            CellTemplate = new DataTemplate { VisualTree = icon },
        };
    }

    private DataGridTemplateColumn StageColumn(Project p, bool editable)
    {
        // The pill's tint, and the glyph and label colours, all come from bindings to the row's
        // StageTint and StageBrush.
        var pill = new FrameworkElementFactory(typeof(Border));
        pill.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        pill.SetValue(Border.PaddingProperty, new Thickness(7, 3, 7, 3));
        pill.SetBinding(Border.BackgroundProperty, new Binding("StageTint"));

        var content = new FrameworkElementFactory(typeof(StackPanel));
        content.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetBinding(TextBlock.TextProperty, new Binding("StageGlyph"));
        glyph.SetBinding(TextBlock.ForegroundProperty, new Binding("StageBrush"));
        glyph.SetValue(TextBlock.FontFamilyProperty, Ui.IconFont);
        glyph.SetValue(TextBlock.FontSizeProperty, 9d);
        glyph.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding("StageTitle"));
        label.SetBinding(TextBlock.ForegroundProperty, new Binding("StageBrush"));
        label.SetValue(TextBlock.FontSizeProperty, 11d);
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 0, 0));
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        content.AppendChild(glyph);
        content.AppendChild(label);
        pill.AppendChild(content);

        // The cell itself is a button that opens a context menu of every stage.
        var open = new FrameworkElementFactory(typeof(Button));
        open.SetValue(StyleProperty, FindResource("Plain"));
        open.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        open.SetValue(FocusableProperty, false);
        // When not editable, the cell button is disabled, so the stage menu cannot be opened.
        open.SetValue(IsEnabledProperty, editable);
        open.SetValue(ToolTipProperty, "改阶段");
        open.AppendChild(pill);
        open.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, e) =>
        {
            e.Handled = true;
            if (s is Button { DataContext: CueRow row } b) StageMenu(row, b);
        }));
        // Where the stages can be edited, the header is a button that opens the editor.
        object header = "阶段";
        // A clickable header is used only for projects without a course and only while editing is
        // allowed; otherwise the header is plain text.
        if (p.Course == null && editable)
        {
            var edit = new Button
            {
                Content = "阶段", Style = (Style)FindResource("Plain"),
                FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text3,
                ToolTip = "编辑阶段", Cursor = Cursors.Hand,
            };
            // The header button is passed to Stages_Click as the sender, with fresh
            // RoutedEventArgs.
            edit.Click += (_, _) => Stages_Click(edit, new RoutedEventArgs());
            header = edit;
        }

        return new DataGridTemplateColumn
        {
            Header = header, Width = new DataGridLength(104), IsReadOnly = true,
            CanUserReorder = false, CanUserResize = false,
            CellTemplate = new DataTemplate { VisualTree = open },
        };
    }

    // A menu of every stage with the row's current one checked; picking another
    // moves the cue to that stage.
    private void StageMenu(CueRow row, FrameworkElement anchor)
    {
        // Commits any cell edit still in progress before the menu is built, so it is not left
        // pending alongside the stage change.
        CommitPendingEdits();
        // Reads the currently selected project rather than the one the columns were built for, and
        // does nothing when none is selected.
        var p = Selected;
        if (p is null) return;
        var v = p.Vocabulary;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        for (int i = 0; i < v.Stages.Count; i++)
        {
            // Copies the loop index, because a for-loop variable is shared by every closure;
            // without the copy every item would see the final value of i, which is Stages.Count.
            var at = i;
            var item = new MenuItem
            {
                Header = v.Title(i), IsCheckable = true, IsChecked = row.StageIndex == i,
                Icon   = new TextBlock { Text = Ui.StageGlyph(v, i), FontFamily = Ui.IconFont, FontSize = 11, Foreground = Ui.StageBrush(v, i) },
            };
            item.Click += (_, _) =>
            {
                // Choosing the stage the row already has does nothing, so no edit is recorded.
                if (at == row.StageIndex) return;
                var name = RowName(row);
                // The change goes through Edit with a message built from the row's name and the
                // new stage title.
                Edit(x => x.SetCueStage(row.Id, at), true,
                     $"「{name}」改到「{v.Title(at)}」");
            };
            menu.Items.Add(item);
        }
        // Reels without a course can edit their stages from here too.
        if (p.Course == null)
        {
            menu.Items.Add(new Separator());
            var edit = new MenuItem { Header = "编辑阶段…" };
            edit.Click += (_, _) => Stages_Click(anchor, new RoutedEventArgs());
            menu.Items.Add(edit);
        }
        // Opening the menu shows it directly below the anchor that was clicked.
        menu.IsOpen = true;
    }
}

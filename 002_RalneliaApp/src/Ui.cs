/*
 * Builds the shared WPF pieces the pages put together: headings, colour bars and dots, segmented
 * and icon switches, filter chips, a drop-down picker, stage badges and date text. Each helper
 * creates new controls on every call and returns them for the caller to place, and click handlers
 * pass the chosen index, flag or value back through a delegate rather than holding state here.
 * Stage colour and glyph both map a stage index the same way: fixed results for the first and last
 * index and cycling tables for the indices between. DoneFrame wraps a window's content so that
 * closing it first forces the focused field to save.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>
/// Small view helpers shared by every page: headings, colour marks, switches, chips, pickers and
/// stage badges.
/// </summary>
internal static class Ui
{
    public static FontFamily Mono => DeckColors.Mono;

    /// <summary>
    /// Picks the project's type by Id and falls back to the first type when none matches, so the
    /// list must hold at least one type.
    /// </summary>
    public static string ColorOf(Project p, IReadOnlyList<Ralnelia.Core.Model.ProjectType> types)
        => p.ColorHexFor(types.FirstOrDefault(t => t.Id == p.TypeId) ?? types[0]);

    public static Color ColorOf(string hex) => FolderWindow.Brush(hex).Color;
    /// <summary>
    /// Keeps the colour's RGB and replaces only its alpha, so alpha 0x40 gives the same hue at
    /// about a quarter opacity.
    /// </summary>
    public static SolidColorBrush Tint(string hex, byte alpha)
    {
        var c = ColorOf(hex);
        return new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
    }

    /// <summary>
    /// 逐项即存的窗口：可滚动的内容，底下一个「完成」。关窗前把焦点交出去，
    /// 还在编辑的那一格（失焦才存）也会存下。
    /// </summary>
    public static void DoneFrame(Window window, UIElement body)
    {
        var foot = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(22, 8, 22, 16),
        };
        // The footer is added before the ScrollViewer and docked to the bottom, so the
        // ScrollViewer, as the last child, fills all the space above it.
        DockPanel.SetDock(foot, Dock.Bottom);
        // IsCancel makes Esc close the window through the same Click handler.
        var close = new Button { Content = "完成", MinWidth = 80, IsCancel = true };
        close.Click += (_, _) => window.Close();
        foot.Children.Add(close);
        var root = new DockPanel();
        root.Children.Add(foot);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = root;
        // Fields here save on LostFocus, so the focused element is sent LostFocus before the
        // window closes; otherwise an edit still in progress would be dropped.
        window.Closing += (_, _) =>
            (System.Windows.Input.Keyboard.FocusedElement as UIElement)?.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent));
    }

    /// <summary>The page's own heading, with an optional smaller trailing text.</summary>
    public static TextBlock PageTitle(string title, string? trailing = null)
    {
        var block = new TextBlock { Margin = new Thickness(0, 0, 0, 14), VerticalAlignment = VerticalAlignment.Center };
        block.Inlines.Add(new Run(title) { FontSize = 26, FontWeight = FontWeights.Bold });
        // Only null skips the tail, while SectionTitle uses an empty string to mean no tail; the
        // tail is set off by three spaces.
        if (trailing is not null)
            block.Inlines.Add(new Run("   " + trailing) { FontSize = 14 });
        return block;
    }

    /// <summary>A card title: 14pt semibold with an optional 12pt 'Text3' tail. Separate from
    /// <see cref="PageTitle"/> because a card header is never the page's own heading.</summary>
    public static TextBlock SectionTitle(string title, string trailing = "")
    {
        var block = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
        block.Inlines.Add(new Run(title) { FontWeight = FontWeights.SemiBold, FontSize = 14 });
        if (trailing.Length > 0)
            block.Inlines.Add(new Run("   " + trailing) { FontSize = 12, Foreground = Theme.Text3 });
        return block;
    }

    public static TextBlock Muted(string text, double size = 12) => new()
    {
        Text = text, Opacity = 0.65, TextWrapping = TextWrapping.Wrap, FontSize = size,
    };

    /// <summary>A 3-wide colour bar, 28 high by default.</summary>
    public static Border Bar(string? hex, double height = 28) => new()
    {
        Width = 3, Height = height, CornerRadius = new CornerRadius(1.5),
        Background = FolderWindow.Brush(hex),
        Margin = new Thickness(0, 0, 10, 0),
    };

    /// <summary>8×8 colour dot for stage rows.</summary>
    public static Border Dot(string? hex, double size = 8) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
        Background = FolderWindow.Brush(hex),
    };

    /// <summary>A borderless row button: the whole row is the target.</summary>
    public static Button FlatButton(object content, string automationName)
    {
        var button = new Button
        {
            Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(8, 6, 8, 6),
        };
        AutomationProperties.SetName(button, automationName);
        return button;
    }

    /// <summary>Segmented switch made of toggle buttons inside a rounded 'Bg2' track.</summary>
    public static Border Segmented(string[] labels, int selected, Action<int> choose)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < labels.Length; i++)
        {
            // The loop variable is copied so that each handler captures its own index rather than
            // the final value of i.
            int index = i;
            var toggle = new ToggleButton { Content = labels[i], IsChecked = i == selected, MinWidth = 56 };
            toggle.SetResourceReference(FrameworkElement.StyleProperty, "Segment");
            // Checked and Unchecked both report the index, so clicking the segment that is already
            // selected also calls choose with it. No code here unchecks the other toggles; the
            // visible state follows from what choose does.
            toggle.Checked += (_, _) => choose(index);
            toggle.Unchecked += (_, _) => choose(index);
            row.Children.Add(toggle);
        }
        return new Border
        {
            Child = row, CornerRadius = new CornerRadius(7), Padding = new Thickness(2),
            Background = Theme.Bg2, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>The page switch: a <see cref="Segmented"/> switch centred horizontally.</summary>
    public static Border PageSwitch(string[] labels, int selected, Action<int> choose)
    {
        var border = Segmented(labels, selected, choose);
        border.HorizontalAlignment = HorizontalAlignment.Center;
        return border;
    }

    /// <summary>List / tape two-up icon switch. The stroke of each glyph borrows the button's own
    /// `Foreground` through a relative binding.</summary>
    public static Border ModeToggle(bool shelf, Action<bool> choose)
    {
        // IsChecked is tape == shelf, so shelf true checks the tape side and false checks the list
        // side.
        ToggleButton Side(bool tape, string tip)
        {
            var button = new ToggleButton
            {
                IsChecked = tape == shelf, ToolTip = tip,
                Content = tape ? TapeIcon() : ListIcon(),
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "ModeButton");
            AutomationProperties.SetName(button, tape ? "磁带模式" : "列表模式");
            // Setting IsChecked back to true undoes the toggle's own flip, so clicking the current
            // side leaves it checked and still reports the choice.
            button.Click += (_, _) => { button.IsChecked = true; choose(tape); };
            return button;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Side(false, ""));
        var tapeSide = Side(true, "");
        tapeSide.Margin = new Thickness(2, 0, 0, 0);
        row.Children.Add(tapeSide);
        return new Border
        {
            Child = row, CornerRadius = new CornerRadius(8), Padding = new Thickness(2),
            Background = Theme.Bg1, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Stretch.None draws the geometry at its own coordinates inside the fixed width and height, so
    /// the stroke thickness is not scaled.
    /// </summary>
    private static Path Stroke(string data, double width, double height)
    {
        var path = new Path
        {
            Data = Geometry.Parse(data), Width = width, Height = height, StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stretch = Stretch.None,
        };
        // The stroke binds to Foreground on the nearest ancestor Control, which is the button
        // hosting the icon, so the glyph takes on the button style's checked and hover colours.
        path.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding(nameof(Control.Foreground))
        {
            RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1),
        });
        return path;
    }
    /// <summary>
    /// Three rows, each a very short segment, which the round caps turn into a dot, followed by a
    /// line.
    /// </summary>
    public static FrameworkElement ListIcon() =>
        Stroke("M2,2.5 L2.1,2.5 M5.5,2.5 L13,2.5 M2,6.5 L2.1,6.5 M5.5,6.5 L13,6.5 M2,10.5 L2.1,10.5 M5.5,10.5 L13,10.5", 15, 13);
    /// <summary>
    /// Each circle is an arc ending 0.01 short of its start, because an arc whose end point equals
    /// its start draws nothing; a line joins the two circles at the bottom.
    /// </summary>
    public static FrameworkElement TapeIcon() =>
        Stroke("M4.5,4 A3,3 0 1 1 4.49,4 M12.5,4 A3,3 0 1 1 12.49,4 M4.5,10 L12.5,10", 17, 13);

    /// <summary>Capsule filter chip. A selected chip fills with Accent; the optional glyph sits before
    /// the title.</summary>
    public static Button Chip(string title, bool selected, string? glyph, Action click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (glyph is not null)
            content.Children.Add(new TextBlock
            {
                Text = glyph, FontFamily = IconFont, FontSize = 10,
                Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        content.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        // Selection swaps the fill to Accent and the text to Bg0; the capsule template makes these
        // Background and Foreground values show.
        var chip = new Button
        {
            Content = content, Height = 24, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 6, 0),
            FontSize = 12,
            Background = selected ? Theme.Accent : Theme.Bg2,
            Foreground = selected ? Theme.Bg0 : Theme.Text2,
            Template = CapsuleTemplate(),
        };
        // Screen readers hear the title, with a selected marker added only when the chip is
        // selected.
        AutomationProperties.SetName(chip, title + (selected ? "，已选中" : ""));
        chip.Click += (_, _) => click();
        return chip;
    }

    /// <summary>Fully-rounded button template.</summary>
    public static ControlTemplate CapsuleTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        // A radius far larger than half of any button's height fully rounds both ends, whatever
        // height the button has.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(999));
        // Template bindings pass the button's own Background, border and Padding through, so
        // values set on a Chip take effect; a new template is built on every call.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    /// <summary>Borderless text that opens a menu of choices. `options` pairs a model value with its
    /// shown label; `choose` is called with the model value.</summary>
    public static Button MenuPicker(IReadOnlyList<(string Value, string Label)> options, string current,
                                    Action<string> choose, string name)
    {
        // FirstOrDefault on a tuple list gives a default tuple whose Label is null when no option
        // matches current, so the ?? falls back to the first option's label; an empty options list
        // fails here.
        string label = options.FirstOrDefault(o => o.Value == current).Label ?? options[0].Label;
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock
        {
            Text = "\uE70D", FontFamily = IconFont, FontSize = 8, Opacity = 0.7,
            Margin = new Thickness(5, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        var button = new Button
        {
            Content = content, Padding = new Thickness(8, 3, 6, 3), FontSize = 12,
            Background = Brushes.Transparent, Foreground = Theme.Text2,
        };
        AutomationProperties.SetName(button, name + "：" + label);
        // The menu is rebuilt on every click. It marks the current value captured when the button
        // was built, so the shown label and the check mark stay the same until the caller builds a
        // new picker.
        button.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            foreach (var (key, text) in options)
            {
                var item = new MenuItem { Header = text, IsCheckable = true, IsChecked = key == current };
                // Deconstruction gives each iteration its own key, so each item reports its own
                // model value.
                item.Click += (_, _) => choose(key);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        return button;
    }

    public static StackPanel IconText(string glyph, string text, double glyphSize = 11)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = glyphSize, Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>A centered icon-font glyph.</summary>
    public static TextBlock Glyph(string glyph, double size = 11) => new()
    {
        Text = glyph, FontFamily = IconFont, FontSize = size,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A chevron button for previous/next.</summary>
    public static Button Chevron(bool next, string tip)
    {
        var button = new Button
        {
            Content = Glyph(next ? "\uE76C" : "\uE76B"), Padding = new Thickness(9, 6, 9, 6),
            ToolTip = tip,
        };
        // The tooltip also serves as the accessible name, since the content is only a glyph.
        AutomationProperties.SetName(button, tip);
        return button;
    }

    /// <summary>The rotating caret of a section header.</summary>
    public static TextBlock Disclosure(bool expanded) => new()
    {
        Text = "\uE76C", FontFamily = IconFont, FontSize = 9, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center,
        RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(expanded ? 90 : 0),
    };

    /// <summary>A stage rendered as `[glyph] name` inside a stage-coloured capsule.
    /// `compact` drops the name.</summary>
    public static Border StageBadge(StageVocabulary v, int index, bool compact = false)
    {
        var brush = StageBrush(v, index);
        // The cast needs StageBrush to return a SolidColorBrush for every index, including the
        // Theme brushes returned for the first and last stages.
        var color = ((SolidColorBrush)brush).Color;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = StageGlyph(v, index), FontFamily = IconFont, FontSize = compact ? 8 : 9,
            FontWeight = FontWeights.Bold, Foreground = brush, VerticalAlignment = VerticalAlignment.Center,
        });
        if (!compact)
            row.Children.Add(new TextBlock
            {
                Text = v.Title(index), FontSize = 11, FontWeight = FontWeights.Medium, Foreground = brush,
                Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        // The capsule fill is the stage colour at alpha 0x29, about 16%, so the glyph and name in
        // full colour stand out on it; compact mode also narrows the side padding from 7 to 4.
        return new Border
        {
            Child = row, CornerRadius = new CornerRadius(5),
            Padding = new Thickness(compact ? 4 : 7, 3, compact ? 4 : 7, 3),
            Background = new SolidColorBrush(Color.FromArgb(0x29, color.R, color.G, color.B)),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// WPF reads the comma-separated list as a fallback chain, using the second font where the
    /// first is not installed.
    /// </summary>
    public static readonly System.Windows.Media.FontFamily IconFont =
        new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>菜单里用的字形：星标（空心星，和侧栏「星标」一行一样）、文件夹（和侧栏文件夹一样）。</summary>
    public const string IconStar = "\uE734", IconFolder = "\uE8B7";

    /// <summary>
    /// The stage's own colour: the first stage uses 'Text3', the last uses green, the ones between
    /// cycle a palette that depends on the current theme.
    /// </summary>
    public static Brush StageBrush(StageVocabulary v, int index)
    {
        // The checks run in order, so index 0 or below always gets Text3 even if LastIndex were
        // also 0 or less.
        if (index <= 0) return Theme.Text3;
        if (index >= v.LastIndex) return Theme.Green;
        string[] palette = Theme.Current.IsDark
            ? new[] { "FFB340", "FF7A3D", "5AC8FA", "AF52DE", "FF6482", "64D2FF" }
            : new[] { "D98A00", "E8601C", "1E8FC9", "9B3FC9", "E0435F", "1BA6D9" };
        // Indices between the first and last cycle through six colours starting at 1: index 1
        // takes the first entry and index 7 gives (7-1)%6 = 0, the first again. The brush is
        // frozen because it is created anew on each call and never changed.
        var brush = new SolidColorBrush(Theme.C(palette[(index - 1) % palette.Length]));
        brush.Freeze();
        return brush;
    }

    /// <summary>The stage's icon glyph: fixed ones for the first, last and revision stages, a cycled
    /// set for the rest.</summary>
    public static string StageGlyph(StageVocabulary v, int index)
    {
        // The last-stage check comes before the revision check, so a revision index equal to
        // LastIndex gets the last-stage glyph.
        if (index <= 0) return "\uEA3A";
        if (index >= v.LastIndex) return "\uE73E";
        if (index == v.RevisionIndex) return "\uE72C";
        string[] glyphs = { "\uE70F", "\uE9E9", "\uE8D6", "\uE945", "\uE771", "\uE90F" };
        // The same cycle as StageBrush: index 8 gives (8-1)%6 = 1, the second glyph.
        return glyphs[(index - 1) % glyphs.Length];
    }

    /// <summary>'MM.dd' within the current year, 'yyyy.MM.dd' otherwise.</summary>
    public static string ShortDate(DateTime local)
        => local.Year != DateTime.Today.Year ? local.ToString("yyyy.MM.dd") : local.ToString("MM.dd");

    /// <summary>
    /// Returns null when the element is not in a window yet or its window is not the MainWindow.
    /// </summary>
    public static MainWindow? MainOf(DependencyObject o) => Window.GetWindow(o) as MainWindow;

    /// <summary>Month, day and weekday name, with Monday as the first weekday.</summary>
    public static string DayText(DateTime d)
        => $"{d.Month}月{d.Day}日 {CheckInBook.WeekdayNames[((int)d.DayOfWeek + 6) % 7]}";
}

/*
 * Fills the detail panel for the selected project from its data and the current theme, and handles
 * the settle-all and progress-log actions on that panel. ReloadDetail is the single refresh path:
 * it sets every row, the check-in section, notes, log, files and the item grid in one pass, with
 * _loading true while the controls are written. It keeps state across calls: the notes-editing
 * flag tied to _notesProject, the column-layout key that decides whether grid columns are rebuilt,
 * and _gridProjectId, which lets a reload of the same project keep the selected rows. Every change
 * made from here goes through Edit with a label for its undo entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Ralnelia.Core;
using WpfClipboard = System.Windows.Clipboard;
using Ralnelia.Core.Model;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using UserControl = System.Windows.Controls.UserControl;

namespace Ralnelia.App;

/// <summary>详情面板上的状态条：一个彩色字标 + 一句话 + 一个主按钮。</summary>
public partial class MainWindow
{
    private void ReloadDetail()
    {
        var p = Selected;
        UpdateDrawer();
        // With nothing selected, only the drawer is updated and the panel keeps whatever it last
        // showed; _loading is not touched on this path.
        if (p is null) return;

        _loading = true;
        var readOnly = App.Repo.IsReadOnly;
        var editable = !readOnly && !p.IsDeleted;
        var calendar = DateTime.Now;     // 只查一次：独立时钟会让 30 日那天的说法翻两遍
        // 换了项目就停下编辑：不这样的话，在 A 没保存的草稿会带进点过去的 B
        if (_notesProject != p.Id) { _editingNotes = false; _notesProject = p.Id; }

        // course is null for projects that are not courses, and many rows below branch on it to
        // hide or show course-only text.
        var course = CourseRules.CourseSettings(p);
        var vocab = TypeOf(p);
        var feature = p.Feature(vocab);

        // 浅液体玻璃底上，面板要跟着壳色才不会泡在旧壳里：护眼米壳里里外外都是
        // 米底、墨色的字（钥匙 136/140 色过，侧栏同一回事）。
        var borderInk = Theme.Current.GraphiteDeck ? "F1E6CF" : Theme.Current.Label;
        var ink = Theme.C(Theme.Current.Ink);
        // The label card's text and lines are the scheme's ink at an alpha out of 255.
        SolidColorBrush InkBrush(byte alpha) => new(Color.FromArgb(alpha, ink.R, ink.G, ink.B));
        LabelCard.Background = new SolidColorBrush(Theme.C(borderInk));
        // onLabel is the ink at full alpha; for example InkBrush(102) gives the ink at 102/255,
        // about 40% opacity, which is used for the unstarred star.
        var onLabel = InkBrush(255);

        // 名字不该有横线：那是输入框的外框，不露头就得一眼看出来能改。
        NameBox.Text = p.Name;
        NameBox.IsReadOnly = !editable;
        NameBox.Foreground = onLabel;
        NameBox.CaretBrush = onLabel;

        // 类型标签（含自建类型）替代「已加入课程表」说明；课表展示类型色是项目自己的
        var chipColor = p.ColorHexFor(vocab);
        var chip = new StackPanel { Orientation = Orientation.Horizontal };
        // Root vocabularies show the glyph for their feature, while a custom type always shows one
        // fixed icon glyph.
        chip.Children.Add(new TextBlock
        {
            Text = vocab.IsRoot ? SidebarView.FeatureGlyph(feature) : "\uE8B7",
            FontFamily = Ui.IconFont, FontSize = 11,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        chip.Children.Add(new TextBlock
        {
            Text = vocab.IsRoot ? ProjectType.FeatureTitle(feature) : vocab.Title,
            VerticalAlignment = VerticalAlignment.Center,
        });
        TagChip.Content = chip;
        // The accessible name picks its title the same way as the visible chip text, then adds a
        // suffix.
        AutomationProperties.SetName(TagChip, (vocab.IsRoot ? ProjectType.FeatureTitle(feature) : vocab.Title) + "，项目设置");
        TagChip.Background = FolderWindow.Brush(chipColor);
        TagChip.Foreground = onLabel;

        StarButton.IsChecked = p.IsFocused;
        StarButton.IsEnabled = editable;
        StarButton.Content = Ui.Glyph(p.IsFocused ? "\uE735" : "\uE734", 15);   // icons.js · star
        // A starred project gets a fixed yellow star; an unstarred one uses the dimmed ink, so the
        // star does not follow the theme when it is on.
        StarButton.Foreground = p.IsFocused ? new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)) : InkBrush(102);
        StarButton.ToolTip = p.IsFocused ? "去掉星标" : "加星标：排在前面，侧栏「星标」里也能找到";
        AutomationProperties.SetName(StarButton, p.IsFocused ? "星标，已标" : "星标");

        // 课行不讲截止、不做「接着做」，详情就让出来（design/review.html · 7）
        CourseLine.Visibility = course is null ? Visibility.Collapsed : Visibility.Visible;
        CourseLine.Foreground = InkBrush(179);
        // 进度行偷一行：已上节数 + 待收（钥匙 91/235）
        CourseLine.Text = course is null ? "" :
            $"已上 {p.DoneCount} / {p.TotalCount} 节"
            + (p.Vocabulary.ShownColumns.Contains("fee") && CourseRules.CourseOwedNow(p) is { } owed && owed > 0
                ? $"   {(p.Vocabulary.IsFeeIncoming ? "待收" : "待付")} ¥{CueRow.FormatMoney(owed)}"
                : "");

        // 元行：截止 · 剩 / 状态行 / 接入 / 进度——课行不讲这些，详情让出来（钥匙 89/232）
        var inFlow = p.IsInSchedule(vocab);
        var showSource = p.Source != Project.ProgressSource.Manual;
        // The meta line appears only for projects that are not courses, and only when they are in
        // the schedule or their progress is not manual.
        MetaLine.Visibility = course is null && (inFlow || showSource) ? Visibility.Visible : Visibility.Collapsed;

        // 截止行：「交付/截止」标签单独占一列；未进流程不显示。
        DeadlineRow.Visibility = inFlow ? Visibility.Visible : Visibility.Collapsed;
        DeadlineLabel.Text = feature == "work" ? "交付" : "截止";
        DeadlineLabel.Foreground = InkBrush(191);     // 71% 白（mascot.html · 截止行）
        // An unset deadline shows a placeholder in dimmer ink (alpha 128) instead of a date.
        DeadlineChip.Content = p.Deadline is { } due ? Ui.ShortDate(due.ToLocalTime()) : "未设";
        DeadlineChip.Foreground = p.Deadline is null ? InkBrush(128) : InkBrush(191);
        DeadlineChip.IsEnabled = DeadlineIcon.IsEnabled = editable;
        DeadlineIcon.Foreground = InkBrush(166);
        AutomationProperties.SetName(DeadlineChip, $"{DeadlineLabel.Text}日，{DeadlineChip.Content}");
        // Colour follows the days left: -2 turns red, 0 or 1 turns yellow, 5 stays in normal ink;
        // with no result the text is cleared.
        if (DetailStatus.DeadlineLeft(p, calendar) is { } left)
        {
            DeadlineLeft.Text = left.When;
            DeadlineLeft.Foreground = left.Days < 0 ? Theme.Red : left.Days <= 1 ? Theme.Yellow : InkBrush(191);
        }
        else DeadlineLeft.Text = "";

        // 手动项目没算法可改，退化成只读数字（钥匙 133：「点头读写降级走同一入口」）
        var manual = p.Source == Project.ProgressSource.Manual;
        ProgressButton.Visibility = manual ? Visibility.Collapsed : Visibility.Visible;
        ProgressBar.Value = p.Progress;
        ProgressBar.Foreground = FolderWindow.Brush(chipColor);
        ProgressBar.Background = InkBrush(38);   // 18% 白（git-diagram-detail.html .track）
        // The tooltip percent is rounded from the 0–1 progress, so 0.456 shows as 46%.
        ProgressButton.ToolTip = $"进度 {Math.Round(p.Progress * 100)}%（{p.ProgressText}）：点一下改算法";

        // 日程/打卡里的备选项目（钥匙 90/233）
        var showJoinSchedule = !p.JoinsScheduleAlways(vocab) && !inFlow;
        var showJoinCheckIn = feature != "habit" && !p.IsInCheckIn(vocab);
        JoinRow.Visibility = editable && p.IsActive && (showJoinSchedule || showJoinCheckIn)
            ? Visibility.Visible : Visibility.Collapsed;
        JoinScheduleButton.Visibility = showJoinSchedule ? Visibility.Visible : Visibility.Collapsed;
        JoinCheckInButton.Visibility = showJoinCheckIn ? Visibility.Visible : Visibility.Collapsed;
        foreach (var joinButton in new[] { JoinScheduleButton, JoinCheckInButton })
        {
            // ??= keeps the capsule template from the first reload instead of building a new one
            // each time.
            joinButton.Template ??= Ui.CapsuleTemplate();
            joinButton.Background = Brushes.Transparent;
            joinButton.BorderBrush = InkBrush(77);     // 30% 白 + 1pt 胶嚢边（git-diagram-detail.html · 接入）
            joinButton.Foreground = InkBrush(204);     // 80% 白 · Label
        }

        // 状态告示只说一件事（钥匙 89/22）：逾期就说逾期，别再叠一条「今天截止」。
        var vm = new TodayProject(p, feature, vocab);
        // The status is worked out from the same calendar value as the deadline text and stored in
        // _status, so members outside this method see the status that is on screen.
        var st = DetailStatus.Of(vm, calendar);
        _status = st;
        var folder = FolderAction(p, feature);
        // The footer hides only when there is neither a status nor a folder action.
        StatusFooter.Visibility = st is null && folder is null ? Visibility.Collapsed : Visibility.Visible;
        StatusDivider.Background = InkBrush(31);   // 12% 白（git-diagram-detail.html · .section--footer）
        // A non-empty label gets two trailing spaces to separate it from the text; an empty or
        // missing one gives no gap.
        StatusLabel.Text = st?.Label is { Length: > 0 } lbl ? $"{lbl}  " : "";   // 「已完成」等告示标签（git-diagram-detail.html .section__title）
        StatusLabel.Foreground = InkBrush(140);   // 55% 白
        StatusText.Text = st?.Text ?? "";
        StatusText.Foreground = st?.Urgent == true ? Theme.Red : onLabel;
        StatusDetail.Text = st?.Detail is { } detail ? "  " + detail : "";
        StatusDetail.Foreground = InkBrush(140);  // 55% 白
        // Both a missing status and DetailPrimary.None hide the primary button.
        PrimaryButton.Visibility = st?.Primary is null or DetailPrimary.None
            ? Visibility.Collapsed : Visibility.Visible;
        PrimaryButton.Content = st?.PrimaryTitle;
        PrimaryButton.ToolTip = st?.PrimaryHelp;
        PrimaryButton.IsEnabled = editable;
        FolderActionButton.Foreground = onLabel;          // 泪滴白钮（git-diagram-detail.html · .detail__folder）
        FolderActionButton.Background = InkBrush(23);   // 9% 白
        FolderActionButton.Visibility = folder is null ? Visibility.Collapsed : Visibility.Visible;
        FolderActionButton.Content = folder?.header;
        FolderActionButton.ToolTip = folder?.tip;

        // 打卡面板（钥匙 137/139）：随 IsInCheckIn 显示
        BuildCheckInSection(p, vocab,
            show: course is null && p.CheckInSettings.Enabled && p.IsInCheckIn(vocab),
            editable);

        // The box keeps the raw notes so editing preserves whitespace, but display and emptiness
        // use the trimmed text: notes that are only blanks show the add button, if editable,
        // instead of an empty view.
        var trimmedNotes = p.Notes.Trim();
        NotesBox.Text = p.Notes;
        NotesBox.IsEnabled = editable;
        NotesText.Text = trimmedNotes;
        NotesEditor.Visibility = _editingNotes ? Visibility.Visible : Visibility.Collapsed;
        NotesView.Visibility = !_editingNotes && trimmedNotes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AddNotesButton.Visibility = !_editingNotes && trimmedNotes.Length == 0 && editable ? Visibility.Visible : Visibility.Collapsed;
        NotesView.IsEnabled = editable;

        BuildLog(p, editable);
        BuildFiles(p, editable);

        DeletedActions.Visibility = p.IsDeleted ? Visibility.Visible : Visibility.Collapsed;
        MoreButton.IsEnabled = !p.IsDeleted;

        // 与 AppDelegate.configureCuesPanel(courseMode:) 一致（钥匙 110）。
        ItemsTitle.Text = p.Vocabulary.ItemName;
        var showsCues = p.CountedItems.Any();
        // A course in progress shows its lesson count; otherwise the summary is empty when no
        // items count, and it is marked as not counting toward progress when the progress source
        // is not Items.
        ItemsSummary.Text = course?.IsOngoing == true ? $"已上 {p.DoneCount} 节"
            : !showsCues ? "" : Today.CueSummary(p)
              + (p.Source != Project.ProgressSource.Items ? " · 不计入进度" : "");
        ReadOnlyHint.Visibility = course is null ? Visibility.Collapsed : Visibility.Visible;
        ReadOnlyHint.Text = course is null ? "" : CourseSummary(p, course);
        AddCueButton.Content = PlusLabel("添加" + p.Vocabulary.ItemName);
        AddCueButton.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;   // 课程里是「加一节课」
        CourseButton.Visibility = course is not null && editable ? Visibility.Visible : Visibility.Collapsed;
        CourseButton.Margin = new Thickness(0);   // 已加入跟在「×N」后面，整组靠右（钥匙 142/145）
        var cols = new CueColumns(p, vocab);
        _columns = cols;

        // Totals exist only when the fee column is shown; otherwise owedTotal stays 0 and the fee
        // line, owed text and settle button are all hidden.
        var totals = cols.ShowFee ? CourseRules.CourseFeeTotals(p) : null;
        // Non-course and package-course projects owe Fee minus Paid (600 charged, 400 paid gives
        // 200); other courses ask CourseOwed.
        var owedTotal = totals is { } t
            ? course is null || course.IsPackage ? t.Fee - t.Paid : CourseRules.CourseOwed(p)
            : 0;
        FeeSummary.Text = totals is { } shown ? $"{p.Vocabulary.FeeLabel} ¥{CueRow.FormatMoney(shown.Fee)} · {p.Vocabulary.PaidLabel} ¥{CueRow.FormatMoney(shown.Paid)}" : "";
        FeeOwed.Visibility = owedTotal > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Course projects prefix the unpaid label with "已上".
        FeeOwed.Text = (course is null ? "" : "已上") + p.Vocabulary.UnpaidLabel + " ¥" + CueRow.FormatMoney(owedTotal);
        // Settling also needs at least one owed item, so a positive total with nothing in OwedCues
        // keeps the button hidden.
        var canSettle = owedTotal > 0 && editable && IncomeSummary.OwedCues(p).Any();
        SettleButton.Visibility = canSettle ? Visibility.Visible : Visibility.Collapsed;
        SettleButton.Content = p.Vocabulary.IsFeeIncoming ? "收齐" : "付清";
        SettleButton.ToolTip = p.Vocabulary.IsFeeIncoming ? "没收的都记为已收，可以撤销" : "没付的都记为已付，可以撤销";

        // The footer stays visible when any one of the add button, course button or fee totals is
        // present.
        CueFooter.Visibility = AddCueButton.Visibility == Visibility.Visible
            || CourseButton.Visibility == Visibility.Visible
            || totals is not null ? Visibility.Visible : Visibility.Collapsed;
        // 列布局没变就不重建列
        var canReorder = CanReorder(p);
        // The key folds in column keys, stage ids and names, the date/person/fee/paid labels, column
        // names, custom column names and kinds, and whether dragging is allowed. A change to any
        // of them rebuilds the columns. Anything else BuildColumns reads must be added here, or
        // the grid keeps stale headers.
        var columnLayout = string.Join("|", cols.Keys) + "|"
            + string.Join("|", p.Vocabulary.Stages.Select(s => s.Id.ToString() + s.Name))
            + p.Vocabulary.DateLabel + p.Vocabulary.PersonLabel + p.Vocabulary.FeeLabel + p.Vocabulary.PaidLabel
            + string.Join("|", p.ColumnNames)
            + string.Join("|", p.CustomColumns.Select(c => c.Name + c.Kind))
            + (canReorder ? "|drag" : "");
        // _columnLayout holds the key from the last build and is compared across projects too, so
        // switching between two projects with identical layouts keeps the existing columns.
        if (columnLayout != _columnLayout)
        {
            BuildColumns(p, cols, canReorder: canReorder);
            _columnLayout = columnLayout;
        }
        // Read-only here matches the panel's editable flag, and column reordering follows it.
        CueGrid.IsReadOnly = readOnly || p.IsDeleted;
        CueGrid.CanUserReorderColumns = !CueGrid.IsReadOnly;

        // 同一个项目里重载时保留已选中的行
        var sameProject = _gridProjectId == p.Id;
        _gridProjectId = p.Id;
        // Selection is captured before ItemsSource is replaced and matched by Id rather than by
        // row object; a different project starts with no selection.
        var selectedCues = sameProject ? CueGrid.SelectedItems.OfType<CueRow>().Select(r => r.Id).ToHashSet() : new HashSet<Guid>();
        // Cancelled items never appear in the grid.
        var rows = p.Items.Where(i => !i.Cancelled).Select(Row).ToList();
        foreach (var row in rows) row.Changed = RowChanged;
        CueGrid.ItemsSource = rows;
        // Rows whose Id was selected before the reload are selected again.
        foreach (var row in rows.Where(r => selectedCues.Contains(r.Id)))
            CueGrid.SelectedItems.Add(row);
        // _loading is cleared only after the grid and selection are restored.
        _loading = false;
    }

    // ── 库存条：两个窗角都圆 ──────────────────
    private void CueCard_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip is a fixed rectangle with 9-pixel corners, so it is recomputed on each size
        // change; a card without content is skipped.
        if (CueCard.Child is not { } content) return;
        content.Clip = new RectangleGeometry(new Rect(0, 0, CueCard.ActualWidth, CueCard.ActualHeight), 9, 9);
    }

    /// <summary>库存条的加号文字（钥匙 79/410）。</summary>
    private static StackPanel PlusLabel(string text)
    {
        // Builds a horizontal pair: a small icon glyph, then the given text.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "\uE710", FontFamily = Ui.IconFont, FontSize = 10,
            Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }


    // ── 收齐/付清（钥匙 91/233）─
    private void Settle_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } p) return;
        var words = IncomeSummary.OwedCues(p);
        bool incoming = p.Vocabulary.IsFeeIncoming;
        // Items with no fee count as 0, so fees of 100, none and 50 sum to 150.
        double owed = words.Sum(c => c.Fee ?? 0);
        string head = incoming ? $"把「{p.Name}」没收的 ¥{CueRow.FormatMoney(owed)} 都记为已收？"
                               : $"把「{p.Name}」没付的 ¥{CueRow.FormatMoney(owed)} 都记为已付？";
        // Any answer other than OK leaves the project unchanged.
        if (MessageBox.Show(this, $"{head}\n\n{words.Count} 条会勾上{p.Vocabulary.PaidLabel}，之后可以撤销。",
                incoming ? "收齐" : "付清", MessageBoxButton.OKCancel, MessageBoxImage.None) != MessageBoxResult.OK)
            return;
        // 一次 Edit 一次保存一条历史：撤销「收齐」一下就回去（钥匙 99 「改的就是动作」）
        Edit(p => IncomeSummary.SettleAll(p), label: incoming ? "收齐" : "付清");
        // The toast appears after the Edit call, once the settle has gone in as one history entry.
        ShowUndoToast(incoming ? "已收齐" : "已付清");
    }

    // ── 进度记录（钥匙 90）───────────────
    private static bool CanReorder(Project p) => !App.Repo.IsReadOnly && !p.IsDeleted && p.Course == null;

    private void BuildLog(Project p, bool editable)
    {
        // The header shows the entry count only when there is at least one entry.
        LogExpander.Header = p.Log.Count > 0 ? $"进度记录（{p.Log.Count}）" : "进度记录";
        LogAddRow.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
        // The panel is rebuilt from scratch on each call, so any earlier rows and delete handlers
        // are dropped.
        LogPanel.Children.Clear();
        if (p.Log.Count == 0)
        {
            LogPanel.Children.Add(Ui.Muted("还没有记录。项目完成、打卡时写的备注会记在这里，也可以自己记一条。", 12));
            return;
        }
        foreach (var e in p.Log)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // 右侧列先排布，左侧备注占剩余宽度并换行。
            if (editable)
            {
                // The entry's Id is copied into a local so each delete button's closure removes
                // its own entry.
                var id = e.Id;
                var del = new Button
                {
                    Content = "×", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(6, 0, 0, 0),
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    ToolTip = "删掉这一条（可以撤销）",
                };
                AutomationProperties.SetName(del, $"删掉进度记录：{e.Text}");
                del.Click += (_, _) => Edit(p => p.RemoveLog(id), label: "删一条进度记录");
                DockPanel.SetDock(del, Dock.Right);
                row.Children.Add(del);
            }
            // Each entry's progress is shown as a rounded percent of its 0–1 value.
            var prog = new TextBlock { Text = $"{Math.Round(e.Progress * 100)}%", FontFamily = Ui.Mono, FontSize = 12, Opacity = 0.6,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(prog, Dock.Right);
            row.Children.Add(prog);
            var when = new TextBlock { Text = e.Date.ToLocalTime().ToString("yyyy.M.d HH:mm"), FontFamily = Ui.Mono, FontSize = 12, Opacity = 0.6,
                Width = 118, VerticalAlignment = VerticalAlignment.Center };
            // The time block has a fixed width of 118 and docks left by default, so times line up
            // and the wrapping text fills what is left.
            row.Children.Add(when);
            row.Children.Add(new TextBlock { Text = e.Text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            LogPanel.Children.Add(row);
        }
    }

    private void LogAdd_Click(object sender, RoutedEventArgs e)
    {
        var text = LogInput.Text.Trim();
        // Blank or whitespace-only input and having no selected project both do nothing.
        if (text.Length == 0 || Selected is not { } p) return;
        Edit(pr => pr.AddLog(text), label: "记一条进度");
        // The input is cleared only after the entry has been passed to Edit.
        LogInput.Clear();
        LogExpander.IsExpanded = true;   // 记了一条就别再叠起来（钥匙 99：动作有可见的后果）
    }

    private void LogInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Return is handled; it is marked handled before reusing the click path, so the key
        // does not go on to other handlers.
        if (e.Key != Key.Return) return;
        e.Handled = true;
        LogAdd_Click(sender, e);
    }

}

/*
 * Builds a WPF dialog that either creates a course or edits an existing course's term, weekly time
 * slots, breaks, person and place, and fee. The constructor loads or seeds one CourseSettings
 * object, and every control's handler writes into it. Build clears and redraws the whole form from
 * that object whenever a choice changes which controls exist. Smaller edits only call
 * UpdatePreview, which recounts the lessons. Save commits the focused box, clears the fee fields
 * if fees are off, then updates the project or adds a new one through App.Repo and sets
 * DialogResult.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>建课 / 改设置。上多久、每周几点、地点人员、学费，都在这里说清楚。</summary>
public sealed class CourseSettingsWindow : Window
{
    private readonly Guid? _projectId;           // null = 新建
    private readonly string _newName;
    private readonly Guid _typeId;
    /// <summary>
    /// Every handler in Build writes into this object, and Save is the only place it is passed to
    /// CourseRules and the repository.
    /// </summary>
    private readonly CourseSettings _settings;
    private readonly StackPanel _panel;
    /// <summary>
    /// Created once and appended again at the end of each Build, because Build clears the panel;
    /// UpdatePreview can then keep writing to the same block.
    /// </summary>
    private readonly TextBlock _preview;
    /// <summary>
    /// Decides whether the fee section is drawn, and at Save whether the fee fields are cleared and
    /// the fee and paid columns are shown or removed.
    /// </summary>
    private bool _showFee;

    /// <summary>
    /// Set only when Save adds a new course; stays null after an edit or when the repository is
    /// read-only.
    /// </summary>
    public Guid? CreatedId { get; private set; }

    public CourseSettingsWindow(Guid? projectId, string newName = "", Guid? typeId = null)
    {
        _projectId = projectId;
        _newName = newName;
        var p = projectId is { } id ? App.Repo.Get(id) : null;
        // Type precedence is the explicit typeId, then the loaded project's type, then the course
        // root id.
        _typeId = typeId ?? p?.TypeId ?? ProjectType.CourseRootId;
        // Falls back to NewSettings when there is no project or the project has no course
        // settings.
        _settings = (p == null ? null : CourseRules.CourseSettings(p)?.Clone()) ?? NewSettings();
        // The fee section starts open if a per-lesson fee is set, the course is a package, or the
        // project already shows the fee column.
        _showFee = _settings.FeePerLesson.HasValue || _settings.IsPackage ||
                   (p?.Vocabulary.ShownColumns.Contains("fee") ?? false);

        Title = p == null ? $"新建课程：{newName}" : $"课程设置：{p.Name}";
        Width = 560; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _panel = new StackPanel { Margin = new Thickness(22) };
        _preview = new TextBlock { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };

        // 取消和保存固定在窗口底部，不跟着内容滚走——滚到学费底下还找不到保存，那是 bug。
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(22, 8, 22, 16)
        };
        // The footer is added to the DockPanel before the scroll viewer, so the viewer, as the
        // last child, fills the space above it.
        DockPanel.SetDock(footer, Dock.Bottom);
        var cancel = new Button { Content = "取消", IsCancel = true, MinWidth = 70, Margin = new Thickness(0, 0, 8, 0) };
        var ok = new Button { Content = p == null ? "新建课程" : "保存并重排", IsDefault = true, MinWidth = 100 };
        // The accent style is used only if the resource can be found; otherwise the button keeps
        // the default look.
        if (TryFindResource("AccentButtonStyle") is Style accent) ok.Style = accent;
        ok.Click += (_, _) => Save();
        footer.Children.Add(cancel); footer.Children.Add(ok);

        var root = new DockPanel();
        root.Children.Add(footer);
        var scroll = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        Content = root;
        // Runs last, because Build needs both _panel and _preview to exist.
        Build();
    }

    /// <summary>
    /// Starts from today and copies the term dates of the most recently created term course that
    /// has not yet ended, so courses in the same term line up. Ongoing courses and ended terms are
    /// skipped. One default slot is always added: weekday 3, 19:00, 60 minutes.
    /// </summary>
    private static CourseSettings NewSettings()
    {
        var s = CourseSettings.New(DateTime.Today);
        var prev = App.Repo.Projects
            .Where(x => CourseRules.CourseSettings(x) is { IsOngoing: false } c && c.TermEnd.ToLocalTime().Date >= DateTime.Today)
            .OrderByDescending(x => x.CreatedAt).FirstOrDefault();
        var pc = prev == null ? null : CourseRules.CourseSettings(prev);
        if (pc != null) { s.TermStart = pc.TermStart; s.TermEnd = pc.TermEnd; }
        s.Slots.Add(new CourseSlot { Weekday = 3, StartMinute = 19 * 60, DurationMinutes = 60 });
        return s;
    }

    private static TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 16, 0, 6)
    };

    /// <summary>
    /// Formats minutes after midnight as HH:mm, e.g. 1140 gives "19:00" and 605 gives "10:05".
    /// </summary>
    private static string Clock(int minute) => $"{minute / 60:00}:{minute % 60:00}";

    /// <summary>「14:00」或「1400」，都认。</summary>
    private static int? ParseClock(string text)
    {
        // The full-width colon is normalised first. Examples: "9:30" gives 570, "1400" gives 840
        // and "9" gives 540. Results of a full day or more, and unparsable text, give null, and
        // callers keep the old value.
        if (TimeSpan.TryParseExact(text.Trim().Replace("：", ":"),
                ["h\\:mm", "hh\\:mm", "hhmm", "%h"],
                System.Globalization.CultureInfo.InvariantCulture, out var t)
            && t < TimeSpan.FromDays(1))
            return (int)t.TotalMinutes;
        return null;
    }

    /// <summary>
    /// Rebuilds every control from _settings. The slot and break rows capture their own list items,
    /// so edits go straight into those objects, and the loops walk snapshot copies of the lists.
    /// </summary>
    private void Build()
    {
        _panel.Children.Clear();

        _panel.Children.Add(Heading("上多久"));
        var span = new StackPanel { Orientation = Orientation.Horizontal };
        var term = new RadioButton { Content = "学期课程（有开始和结束）", IsChecked = !_settings.IsOngoing, Margin = new Thickness(0, 0, 16, 0), GroupName = "span" };
        var ongoing = new RadioButton { Content = "长期课程（一直上）", IsChecked = _settings.IsOngoing, GroupName = "span" };
        // IsChecked is set in the initializer before these handlers are attached, so the Build
        // they trigger does not fire them again.
        term.Checked += (_, _) => { _settings.Span = "term"; Build(); };
        ongoing.Checked += (_, _) => { _settings.Span = "ongoing"; Build(); };
        span.Children.Add(term); span.Children.Add(ongoing);
        _panel.Children.Add(span);

        var dates = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        dates.Children.Add(new TextBlock { Text = "从", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        // Dates are stored in UTC and shown as local calendar days.
        var start = new DatePicker { SelectedDate = _settings.TermStart.ToLocalTime().Date, Width = 140 };
        AutomationProperties.SetName(start, "学期开始");
        start.SelectedDateChanged += (_, _) =>
        {
            if (start.SelectedDate is not { } d) return;
            _settings.TermStart = CourseSettings.LocalDayToUtc(d);
            // Moving the start past the end pulls the end up to the start, so the term never ends
            // before it begins.
            if (_settings.TermEnd < _settings.TermStart) _settings.TermEnd = _settings.TermStart;
            UpdatePreview();
        };
        dates.Children.Add(start);
        // Only term courses get an end picker; an ongoing course has a start date only.
        if (!_settings.IsOngoing)
        {
            dates.Children.Add(new TextBlock { Text = "到", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) });
            var end = new DatePicker { SelectedDate = _settings.TermEnd.ToLocalTime().Date, Width = 140 };
            AutomationProperties.SetName(end, "学期结束");
            end.SelectedDateChanged += (_, _) =>
            {
                if (end.SelectedDate is not { } d) return;
                // An end before the start snaps to the start day, e.g. a start of the 10th with
                // the 5th picked stores the 10th.
                _settings.TermEnd = CourseSettings.LocalDayToUtc(d < _settings.TermStart.ToLocalTime().Date ? _settings.TermStart.ToLocalTime().Date : d);
                UpdatePreview();
            };
            dates.Children.Add(end);
        }
        _panel.Children.Add(dates);
        if (_settings.IsOngoing)
            _panel.Children.Add(Ui.Muted("长期课程只排过去四周到未来十二周，往后会自动补上。", 12));

        // ---- 每周几点 ----
        _panel.Children.Add(Heading("每周几点上课"));
        foreach (var slot in _settings.Slots.ToList())
        {
            var box = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            var weekday = new ComboBox { Width = 76, Margin = new Thickness(0, 0, 6, 0) };
            foreach (var d in CourseSlot.WeekdayOrder)
                weekday.Items.Add(new ComboBoxItem { Content = CourseSlot.WeekdayFullNames[d - 1], Tag = d });
            // First requires every slot's Weekday to be one of the values in WeekdayOrder.
            weekday.SelectedItem = weekday.Items.OfType<ComboBoxItem>().First(i => (int)i.Tag! == slot.Weekday);
            AutomationProperties.SetName(weekday, "星期几");
            weekday.SelectionChanged += (_, _) =>
            {
                if (weekday.SelectedItem is ComboBoxItem i && i.Tag is int d) { slot.Weekday = d; UpdatePreview(); }
            };
            box.Children.Add(weekday);

            var time = new TextBox { Text = Clock(slot.StartMinute), Width = 64, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(time, "几点开始");
            // The time is applied on LostFocus, not on each keystroke. Text that cannot be parsed
            // leaves StartMinute unchanged, and the box is reset to the stored time, e.g. "1400"
            // shows as "14:00".
            time.LostFocus += (_, _) =>
            {
                if (ParseClock(time.Text) is { } m) slot.StartMinute = m;
                time.Text = Clock(slot.StartMinute);
                UpdatePreview();
            };
            box.Children.Add(time);

            var duration = new TextBox { Text = slot.DurationMinutes.ToString(), Width = 50, VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(duration, "上多少分钟");
            duration.LostFocus += (_, _) =>
            {
                // The duration is clamped to 5–1440 minutes, so "3" becomes 5 and "2000" becomes
                // 1440; text that is not a number reverts to the stored value.
                if (int.TryParse(duration.Text, out var m)) slot.DurationMinutes = Math.Clamp(m, 5, 24 * 60);
                duration.Text = slot.DurationMinutes.ToString();
            };
            box.Children.Add(duration);
            box.Children.Add(new TextBlock { Text = " 分钟", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // Only slots that have a SpanText get this extra label.
            if (slot.SpanText is { } spanLabel) box.Children.Add(new TextBlock { Text = spanLabel, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });

            var remove = new Button { Content = Ui.Glyph("\uE711", 10), Padding = new Thickness(8, 6, 8, 6), ToolTip = "删掉这个时段" };
            AutomationProperties.SetName(remove, $"删掉{slot.WeekdayName}的时段");
            // Removing changes the row count, so the form is rebuilt.
            remove.Click += (_, _) => { _settings.Slots.Remove(slot); Build(); };
            box.Children.Add(remove);

            _panel.Children.Add(box);
        }
        var addSlot = new Button { Content = Ui.IconText("\uE710", "加一个时段", 10), HorizontalAlignment = HorizontalAlignment.Left };
        addSlot.Click += (_, _) =>
        {
            // 复制上一行，少打字——最常见的是「周六 + 周日」这种。
            var last = _settings.Slots.LastOrDefault();
            // Weekday wraps with % 7 + 1, so 6 becomes 7 and 7 becomes 1. With no previous slot,
            // the new one is weekday 3 at 19:00 for 60 minutes.
            _settings.Slots.Add(new CourseSlot
            {
                Weekday = last == null ? 3 : last.Weekday % 7 + 1,
                StartMinute = last?.StartMinute ?? 19 * 60,
                DurationMinutes = last?.DurationMinutes ?? 60
            });
            Build();
        };
        _panel.Children.Add(addSlot);
        _panel.Children.Add(Ui.Muted("改时段以后：上过的课不动；还没上的课跟着改；单独挪过时间的那节留着。", 12));

        // ---- 停课 ----
        _panel.Children.Add(Heading("停课的日子"));
        foreach (var b in _settings.Breaks.ToList())
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            var name = new TextBox { Text = b.Name, Width = 100, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(name, "停课的名字");
            // The name is saved trimmed when the box loses focus.
            name.LostFocus += (_, _) => b.Name = name.Text.Trim();
            row.Children.Add(name);
            var from = new DatePicker { SelectedDate = b.Start.ToLocalTime().Date, Width = 130 };
            AutomationProperties.SetName(from, "停课开始");
            from.SelectedDateChanged += (_, _) =>
            {
                if (from.SelectedDate is not { } d) return;
                b.Start = CourseSettings.LocalDayToUtc(d);
                // Moving the break's start past its end drags the end along to the same day.
                if (b.End < b.Start) b.End = b.Start;
                UpdatePreview();
            };
            row.Children.Add(from);
            row.Children.Add(new TextBlock { Text = " 到 ", VerticalAlignment = VerticalAlignment.Center });
            var to = new DatePicker { SelectedDate = b.End.ToLocalTime().Date, Width = 130, Margin = new Thickness(0, 0, 6, 0) };
            AutomationProperties.SetName(to, "停课结束");
            to.SelectedDateChanged += (_, _) =>
            {
                // An end picked before the break's start is snapped to the start day, as the term end is.
                if (to.SelectedDate is { } d) { b.End = CourseSettings.LocalDayToUtc(d); if (b.End < b.Start) b.End = b.Start; UpdatePreview(); }
            };
            row.Children.Add(to);
            var remove = new Button { Content = Ui.Glyph("\uE711", 10), Padding = new Thickness(8, 6, 8, 6), ToolTip = "删掉" };
            AutomationProperties.SetName(remove, $"删掉停课「{b.Name}」");
            remove.Click += (_, _) => { _settings.Breaks.Remove(b); Build(); };
            row.Children.Add(remove);
            _panel.Children.Add(row);
        }
        var addBreak = new Button { Content = Ui.IconText("\uE710", "加停课", 10), HorizontalAlignment = HorizontalAlignment.Left };
        addBreak.Click += (_, _) =>
        {
            // A new break starts on today, or on the term's start day if the term begins later; it
            // is one day long.
            var d = CourseSettings.LocalDayToUtc(DateTime.Today > _settings.TermStart.ToLocalTime() ? DateTime.Today : _settings.TermStart.ToLocalTime().Date);
            _settings.Breaks.Add(new CourseBreak { Start = d, End = d, Name = "停课" });
            Build();
        };
        _panel.Children.Add(addBreak);

        // ---- 地点人员 ----
        _panel.Children.Add(Heading("人员和地点（写进每一节）"));
        var info = new WrapPanel();
        var person = new TextBox { Text = _settings.Person, Width = 160, Margin = new Thickness(0, 0, 10, 0) };
        AutomationProperties.SetName(person, "人员");
        // Person and place are trimmed and saved on LostFocus, like the other text boxes.
        person.LostFocus += (_, _) => _settings.Person = person.Text.Trim();
        var place = new TextBox { Text = _settings.Place, Width = 200 };
        AutomationProperties.SetName(place, "地点");
        place.LostFocus += (_, _) => _settings.Place = place.Text.Trim();
        info.Children.Add(new TextBlock { Text = "人员 ", VerticalAlignment = VerticalAlignment.Center }); info.Children.Add(person);
        info.Children.Add(new TextBlock { Text = "地点 ", VerticalAlignment = VerticalAlignment.Center }); info.Children.Add(place);
        _panel.Children.Add(info);

        // ---- 学费 ----
        _panel.Children.Add(Heading("学费"));
        // Unchecking only hides the section. The amounts stay in _settings until Save clears them.
        var fee = new CheckBox { Content = "记学费", IsChecked = _showFee };
        fee.Checked += (_, _) => { _showFee = true; Build(); };
        fee.Unchecked += (_, _) => { _showFee = false; Build(); };
        _panel.Children.Add(fee);
        if (_showFee)
        {
            var who = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            var pay = new RadioButton { Content = "我付钱（上课）", IsChecked = !_settings.IsTeacher, GroupName = "role", Margin = new Thickness(0, 0, 16, 0) };
            var earn = new RadioButton { Content = "我收钱（教课）", IsChecked = _settings.IsTeacher, GroupName = "role" };
            // The role changes no controls, so nothing is rebuilt; IsTeacher is read at Save to
            // set the fee direction and the default column name.
            pay.Checked += (_, _) => _settings.IsTeacher = false;
            earn.Checked += (_, _) => _settings.IsTeacher = true;
            who.Children.Add(pay); who.Children.Add(earn);
            _panel.Children.Add(who);

            var shape = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var perLesson = new RadioButton { Content = "按节算", IsChecked = !_settings.IsPackage, GroupName = "pay", Margin = new Thickness(0, 0, 16, 0) };
            var package = new RadioButton { Content = "整学期打包", IsChecked = _settings.IsPackage, GroupName = "pay" };
            // The payment shape decides which amount boxes appear, so switching it rebuilds the
            // form.
            perLesson.Checked += (_, _) => { _settings.IsPackage = false; Build(); };
            package.Checked += (_, _) => { _settings.IsPackage = true; Build(); };
            shape.Children.Add(perLesson); shape.Children.Add(package);
            _panel.Children.Add(shape);

            var amounts = new WrapPanel();
            // Adds a label and a box, and passes the parsed amount to set on LostFocus; text that
            // TryParseMoney rejects leaves the value unchanged.
            TextBox Money(string label, double? value, Action<double?> set)
            {
                amounts.Children.Add(new TextBlock { Text = label + " ¥", VerticalAlignment = VerticalAlignment.Center });
                var t = new TextBox { Text = value is { } v ? CueRow.FormatMoney(v) : "", Width = 90, Margin = new Thickness(0, 0, 12, 0) };
                AutomationProperties.SetName(t, label);
                t.LostFocus += (_, _) => { if (CueRow.TryParseMoney(t.Text, out var m)) set(m); };
                amounts.Children.Add(t);
                return t;
            }
            if (_settings.IsPackage)
            {
                Money("总价", _settings.PackageFee, v => _settings.PackageFee = v);
                // An empty paid amount is stored as 0, not null.
                Money("已付", _settings.PackagePaid, v => _settings.PackagePaid = v ?? 0);
            }
            else Money("每节", _settings.FeePerLesson, v => _settings.FeePerLesson = v);
            _panel.Children.Add(amounts);
        }

        // Always the last element, so the summary sits below every section.
        _panel.Children.Add(_preview);
        UpdatePreview();
    }

    /// <summary>
    /// The count comes from LessonCount at the current time. The text covers three cases: no slots,
    /// an ongoing course (recent lessons only), or a term (lessons plus WeekCount).
    /// </summary>
    private void UpdatePreview()
    {
        var now = DateTime.Now;
        var count = _settings.LessonCount(now);
        var text = _settings.Slots.Count == 0
            ? "还没有每周的时段：不会自动排课，可以在课程里一节节加。"
            : _settings.IsOngoing
                ? $"近期排 {count} 节"
                : $"这个学期一共 {count} 节，{_settings.WeekCount} 周";
        // Adds a note when IsTruncated reports that some lessons were not scheduled, naming the
        // per-slot limit of 200.
        if (_settings.IsTruncated(now)) text += $"（每个时段最多排 {200} 节，学期太长的部分没排）";
        _preview.Text = text;
    }

    private void Save()
    {
        // 焦点还在某个输入框里就按下保存，不先把它交出去，那一格的改动会白改。
        (Keyboard.FocusedElement as UIElement)?.RaiseEvent(new RoutedEventArgs(LostFocusEvent));
        // A read-only repository closes the dialog with false; nothing is written and CreatedId
        // stays null.
        if (App.Repo.IsReadOnly) { DialogResult = false; return; }
        // With fees off, the per-lesson fee, the package flag and the package total are cleared;
        // PackagePaid and IsTeacher are left as they are.
        if (!_showFee)
        {
            _settings.FeePerLesson = null;
            _settings.IsPackage = false;
            _settings.PackageFee = null;
        }
        if (_projectId is { } id)
        {
            App.Repo.Update(id, p =>
            {
                CourseRules.ApplyCourse(p, _settings);
                // Term courses take the term end as their deadline; ongoing courses have none.
                p.Deadline = _settings.IsOngoing ? null : _settings.TermEnd;
                ShowFeeColumns(p, _showFee, _settings.IsTeacher);
            });
        }
        else
        {
            // The course root is fetched or created first, so a course opened from a root type has
            // a folder to live in.
            var ongoingRoot = App.Repo.EnsureRoot("course");
            // 传进来的是根类型就挂到课程根底下，否则挂到那个类型底下
            var folderKind = ProjectType.RootIds.Contains(_typeId) ? ongoingRoot : _typeId;
            var p = CourseRules.CreateCourse(_newName, folderKind, _settings);
            ShowFeeColumns(p, _showFee, _settings.IsTeacher);
            // Add returns the new project's id, which the caller reads from CreatedId.
            CreatedId = App.Repo.Add(p);
        }
        DialogResult = true;
    }

    /// <summary>
    /// Adds "fee" and "paid" at most once each, keeping the existing order, and removes both when
    /// fees are off. FeeName is only filled in when blank, so a custom name survives. The list is
    /// read from ShownColumns and written back to Columns, and then Touch is called.
    /// </summary>
    private static void ShowFeeColumns(Project p, bool show, bool isTeacher)
    {
        var cols = p.Vocabulary.ShownColumns.ToList();
        if (show)
        {
            if (!cols.Contains("fee")) cols.Add("fee");
            if (!cols.Contains("paid")) cols.Add("paid");
            p.Vocabulary.FeeIncoming = isTeacher;
            if (string.IsNullOrWhiteSpace(p.Vocabulary.FeeName)) p.Vocabulary.FeeName = isTeacher ? "课时费" : "学费";
        }
        else cols.RemoveAll(c => c is "fee" or "paid");
        p.Vocabulary.Columns = cols;
        p.Touch();
    }
}

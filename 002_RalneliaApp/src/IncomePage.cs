/*
 * Shows the income-and-expense page, where the user switches between amounts owed to them and
 * amounts they owe. Each redraw clears the panel and rebuilds it from App.Repo: a header, three
 * totals from IncomeSummary.Make, and one row per project that still has money outstanding.
 * Clicking a row expands it into a list of its unpaid cues, which can be ticked off one at a time
 * or all at once. Every change of tab, expansion or payment writes through App.Repo and then calls
 * Refresh again, so the screen always comes from current data and never from local copies.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>
/// 「收支」页：统计本月该收（欠着）多少钱，列出每个还没收的项目。
/// </summary>
public sealed class IncomePage : UserControl, IPage
{
    /// <summary>
    /// Root container that Refresh empties and refills on every redraw.
    /// </summary>
    readonly StackPanel _panel;
    // 顶栏切换的方向，留着下次进来还是这一边；切项目不动。
    static bool? _income;
    /// <summary>
    /// IDs of expanded project rows; this survives redraws but belongs to this page instance only.
    /// </summary>
    readonly HashSet<Guid> _expanded = [];

    public IncomePage()
    {
        _panel = new StackPanel { Margin = new Thickness(24, 16, 24, 24) };
        Content = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Redraws each time the page is shown, so totals edited on other pages are current.
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
        AutomationProperties.SetName(this, "收支");
    }

    public void Refresh()
    {
        // Hidden pages skip the work; the IsVisibleChanged handler rebuilds the page when it shows
        // again.
        if (!IsVisible) return;
        _panel.Children.Clear();

        var projects = App.Repo.AllProjects;
        // 进来的时候看哪边有数就是哪边，有数的那边就是默认方向。
        bool income = _income ?? IncomeSummary.HasIncome(projects) || !IncomeSummary.HasExpense(projects);
        bool any = income ? IncomeSummary.HasIncome(projects) : IncomeSummary.HasExpense(projects);
        var t = IncomeSummary.Make(projects);

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var seg = Ui.Segmented(["收入", "支出"], income ? 0 : 1,
            i => { _income = i == 0; Refresh(); });
        seg.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(seg, Dock.Right);
        head.Children.Add(seg);
        head.Children.Add(Ui.PageTitle("收支", $"{DateTime.Today.Year}年{DateTime.Today.Month}月"));
        _panel.Children.Add(head);

        if (!any)
        {
            _panel.Children.Add(new TextBlock
            {
                Text = income ? "还没有要收的钱" : "还没有要付的钱",
                FontSize = 15, Margin = new Thickness(0, 8, 0, 4),
            });
            _panel.Children.Add(Ui.Muted(income
                ? "在项目详情表格表头最右边的「＋」里打开金额列，填上金额就会算到这里。"
                : "在项目详情表格表头最右边的「＋」里打开金额列；课程在「课程设置」里选「我付钱」，就会算到这里，比如学费、场地费。",
                13));
            // With nothing on this side, the page stops after the hint and shows no totals or
            // rows.
            return;
        }

        if (income)
        {
            _panel.Children.Add(Totals(["本月应收", "本月已收", "还没收"],
                t.MonthDue, t.MonthPaid, t.Outstanding));
            Rows("还没收的", t.Owing, "都收齐了");
        }
        else
        {
            _panel.Children.Add(Totals(["本月应付", "本月已付", "还没付"],
                t.PayMonthDue, t.PayMonthPaid, t.PayOutstanding));
            Rows("还没付的", t.Paying, "都付清了");
        }

        var note = Ui.Muted("本月按条目排的时间算，没排时间的按完成日期；套餐课程按开课的月份。没" + (income ? "收" : "付") + "的不分月份，包括已完成、已归档的项目。金额列关掉的项目不算。", 12);
        note.Margin = new Thickness(0, 18, 0, 0);
        _panel.Children.Add(note);
    }

    /// <summary>
    /// Builds three equal columns for due, paid and outstanding; titles must hold three entries in
    /// that order.
    /// </summary>
    static UIElement Totals(string[] titles, double due, double paid, double outstanding)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 20) };
        for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        double[] vals = [due, paid, outstanding];
        for (int i = 0; i < 3; i++)
        {
            var box = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(i == 0 ? 0 : 5, 0, i == 2 ? 0 : 5, 0), Background = Theme.Bg2,
            };
            // Only the third box is highlighted, and only when something is still owed.
            bool accent = i == 2 && outstanding > 0;
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = titles[i], FontSize = 11, Foreground = Theme.Text3, Margin = new Thickness(0, 0, 0, 6) });
            // DownOnly shrinks a long amount to fit the box but never enlarges a short one.
            stack.Children.Add(new Viewbox
            {
                StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = IncomeSummary.Money(vals[i]),
                    FontSize = 20, FontWeight = System.Windows.FontWeights.SemiBold,
                    FontFamily = Ui.Mono, Foreground = accent ? Theme.Text : Theme.Text2,
                },
            });
            box.Child = stack;
            AutomationProperties.SetName(box, titles[i] + " " + IncomeSummary.Money(vals[i]));
            Grid.SetColumn(box, i);
            grid.Children.Add(box);
        }
        return grid;
    }

    /// <summary>
    /// Adds a section title, then one clickable row per project; an empty list shows the given
    /// message instead.
    /// </summary>
    void Rows(string title, List<IncomeSummary.Row> rows, string empty)
    {
        _panel.Children.Add(Ui.SectionTitle(title, rows.Count == 0 ? "" : $"{rows.Count} 个项目"));
        if (rows.Count == 0) { _panel.Children.Add(Ui.Muted(empty, 13)); return; }

        var types = App.Repo.Types;
        foreach (var row in rows)
        {
            var p = App.Repo.Get(row.ProjectId);
            // Rows for projects the repository no longer returns are skipped, but they still count
            // toward the section title.
            if (p is null) continue;
            bool open = _expanded.Contains(row.ProjectId);

            var inner = new DockPanel();
            var total = new TextBlock
            {
                Text = IncomeSummary.Money(row.Owed), FontWeight = System.Windows.FontWeights.SemiBold, FontFamily = Ui.Mono,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
            };
            DockPanel.SetDock(total, Dock.Right);
            inner.Children.Add(total);
            var chev = Ui.Disclosure(open);
            chev.Width = 16; inner.Children.Add(chev);
            inner.Children.Add(Ui.Bar(Ui.ColorOf(p, types), 30));
            var mid = new StackPanel();
            var nameBlock = new TextBlock { Text = row.Name, FontWeight = System.Windows.FontWeights.SemiBold };
            if (row.Inactive)
                nameBlock.Inlines.Add(new Run(p.IsArchived ? "  已归档" : "  已完成")
                    { FontWeight = System.Windows.FontWeights.Normal, FontSize = 11, Foreground = Theme.Text3 });
            mid.Children.Add(nameBlock);
            mid.Children.Add(new TextBlock { Text = row.Detail, FontSize = 12, Opacity = 0.65 });
            inner.Children.Add(mid);

            var btn = Ui.FlatButton(inner, $"{row.Name}，还差 {IncomeSummary.Money(row.Owed)}，{row.Detail}，{(open ? "收起" : "展开")}");
            // HashSet.Add returns false when the ID is already there, so one click expands a row
            // and the next click collapses it.
            btn.Click += (_, _) => { if (!_expanded.Add(row.ProjectId)) _expanded.Remove(row.ProjectId); Refresh(); };
            var go = new Button { Content = "打开", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            AutomationProperties.SetName(go, "打开 " + row.Name);
            // MainOf may return null, in which case the click does nothing.
            go.Click += (_, _) => Ui.MainOf(this)?.OpenProject(row.ProjectId);
            var wrap = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            DockPanel.SetDock(go, Dock.Right);
            wrap.Children.Add(go);
            wrap.Children.Add(btn);
            _panel.Children.Add(wrap);

            // The expanded cue list comes right below its row and above the divider.
            if (open) OwedList(p);
            _panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)), Margin = new Thickness(0, 2, 0, 2) });
        }
    }

    // 行里列出还没收/付的条目，勾上就记为已收付。
    void OwedList(Project p)
    {
        var v = p.Vocabulary;
        var box = new StackPanel { Margin = new Thickness(42, 4, 0, 8) };
        // In read-only mode the ticks and the settle button are disabled.
        bool readOnly = App.Repo.IsReadOnly;
        foreach (var c in IncomeSummary.OwedCues(p))
        {
            var inner = new DockPanel();
            // A cue with no fee shows as 0.
            var fee = new TextBlock { Text = IncomeSummary.Money(c.Fee ?? 0), MinWidth = 80, TextAlignment = TextAlignment.Right, FontFamily = Ui.Mono };
            DockPanel.SetDock(fee, Dock.Right);
            inner.Children.Add(fee);
            if (IncomeSummary.DateOf(c, p) is { } when)
            {
                var date = new TextBlock { Text = when.ToLocalTime().ToString("M.d"), Opacity = 0.55, Margin = new Thickness(10, 0, 10, 0) };
                DockPanel.SetDock(date, Dock.Right);
                inner.Children.Add(date);
            }
            // The title is used unless it is empty or, for a course, just repeats the project
            // name. For example, in course "Piano" a cue titled "Piano" starting 3.5 at 14:00
            // becomes "3.5 14:00 那节"; with no start time it falls back to its number.
            string label = c.Title.Length > 0 && (p.Course is null || c.Title != p.Name)
                ? c.Title
                : c.ScheduleStart is { } start ? $"{start.ToLocalTime():M.d HH:mm} 那节" : "第 " + c.Number + " 条";
            inner.Children.Add(new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis });

            var box2 = new CheckBox { Content = inner, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 3, 0, 3), IsEnabled = !readOnly };
            AutomationProperties.SetName(box2, $"{label} {IncomeSummary.Money(c.Fee ?? 0)}，记为{v.PaidLabel}");
            // The ID is copied into a local variable so the handler records the right cue.
            var id = c.Id;
            // Only Checked is handled: the update and redraw rebuild this list from OwedCues, so a
            // box is never unticked here.
            box2.Checked += (_, _) =>
            {
                App.Repo.Update(p.Id, x => IncomeSummary.SetPaid(x, [id], true));
                Refresh();
            };
            box.Children.Add(box2);
        }

        var cs = CourseRules.CourseSettings(p);
        // The package line shows only for package courses with a set fee.
        if (cs is { IsPackage: true, PackageFee: { } pkg })
            box.Children.Add(Ui.Muted($"套餐 {IncomeSummary.Money(pkg)}，{v.PaidLabel} {IncomeSummary.Money(cs.PackagePaid)}", 12));

        var all = new Button { Content = v.IsFeeIncoming ? "全部收齐" : "全部付清", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0), IsEnabled = !readOnly };
        // SettleAll receives the project being updated, then the page redraws from the stored
        // result.
        all.Click += (_, _) => { App.Repo.Update(p.Id, x => IncomeSummary.SettleAll(x)); Refresh(); };
        box.Children.Add(all);
        _panel.Children.Add(box);
    }
}

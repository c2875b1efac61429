/*
 * Turns a TodayProject into a clickable shelf card. Info gathers the tape's label text and flags
 * from the project and its type in App.Repo. Make builds a CassetteTape from that info, wraps it
 * in a selection halo, optionally adds next-step and deadline lines, and places everything inside
 * a transparent Button that invokes the caller's callback. Make reads the clock once and passes
 * that value to Info and the Today helpers.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

internal static class ShelfTile
{
    public static TapeInfo Info(TodayProject t, DateTime now)
    {
        var p = t.Project;
        // If the project's type id matches no type, or matches the root type, the label falls back
        // to the feature's title.
        var bankType = App.Repo.Types.FirstOrDefault(x => x.Id == p.TypeId);
        var typeName = bankType is null || bankType.IsRoot ? ProjectType.FeatureTitle(t.Feature) : bankType.Title;
        // Check-in projects always get a check-in summary; other projects get a cue summary only
        // when they have items, and otherwise an empty string.
        string summary = p.Source == Project.ProgressSource.CheckIn
            ? Today.CheckInSummary(p)
            : p.Items.Count > 0 ? Today.CueSummary(p) : "";
        // An archived project with an ArchivedAt value shows its archive date. Otherwise only an
        // active project shows its deadline. Both use the local month.day form, such as 3.7.
        string deadline = p.IsArchived && p.ArchivedAt is { } ended ? $"归档于 {ended.ToLocalTime():M.d}"
                        : p.Deadline is { } d && p.IsActive ? $"{d.ToLocalTime():M.d}"
                        : "";
        // Empty parts are dropped so no stray separator appears: an empty summary with deadline
        // "3.7" yields just "3.7".
        string facts = string.Join(" · ", new[] { summary, deadline }.Where(s => s.Length > 0));
        // A project with an empty name gets a placeholder title, and HasProgress is true for every
        // progress source except Manual.
        return new TapeInfo(
            Name: p.Name.Length == 0 ? "未命名项目" : p.Name,
            Kind: typeName,
            Summary: facts,
            Progress: p.Progress,
            ColorHex: p.ColorHexFor(t.Type),
            Focused: p.IsFocused,
            Overdue: Today.IsOverdue(p, now),
            HasProgress: p.Source is not Project.ProgressSource.Manual);
    }

    /// <summary>A shelf card: <see cref="CassetteTape"/> plus optional details; the whole card is clickable.</summary>
    public static FrameworkElement Make(TodayProject t, double width, bool selected, bool details, Action click)
    {
        var now = DateTime.Now;
        var p = t.Project;
        // Archived tapes are drawn at 60% opacity.
        var tape = new CassetteTape(Info(t, now)) { Width = width, Opacity = p.IsArchived ? 0.6 : 1 };

        var selHalo = new Border
        {
            Child = tape,
            BorderThickness = new Thickness(2.5),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(2),
            BorderBrush = selected ? Theme.Accent : Brushes.Transparent,
        };
        // The extra 9 equals the halo's 2.5-DIP border on both sides plus its 2-DIP padding on
        // both sides, so the card matches the halo's outer width.
        var card = new StackPanel { Width = width + 9 };
        card.Children.Add(selHalo);
        if (details)
        {
            var act = Today.PrimaryAction(t, now);
            // When the primary action is not Advance, the line shows the first step if there are
            // no items, or the all-done text if there are.
            string next = act.Kind != TodayActionKind.Advance
                ? (p.Items.Count == 0 ? "下一步：" + p.Vocabulary.FirstStep : p.Vocabulary.AllDoneText)
                : "下一条：" + Today.ActionText(t, act, now);
            card.Children.Add(new TextBlock { Text = next, FontSize = 12, Foreground = Theme.Text2, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(6, 4, 4, 0) });
            if (p.IsActive && p.Deadline is { } dl)
            {
                // A negative day count means overdue and shows in red; 0 or 1 shows in yellow;
                // anything later uses the muted Text3 color. Example: -2 becomes an
                // overdue-by-2-days line in red.
                int days = Today.Days(now, dl);
                string text = days < 0 ? $"已逾期 {-days} 天"
                            : days == 0 ? "今天交付"
                            : days == 1 ? "明天交付" : $"{days} 天后交付";
                var color = days < 0 ? Theme.Red : days <= 1 ? Theme.Yellow : Theme.Text3;
                card.Children.Add(new TextBlock { Text = text, FontSize = 11, Foreground = color, Margin = new Thickness(6, 1, 4, 0) });
            }
        }
        var button = new Button
        {
            Content = card,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 14, 16),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = selected ? "再点一下收起详情" : "打开详情",
        };
        // Combines the project name, the tape's own automation name and a selected marker into one
        // spoken label.
        AutomationProperties.SetName(button, $"{p.Name}，{tape.GetValue(AutomationProperties.NameProperty)}{(selected ? "，已选中" : "")}");
        button.Click += (_, _) => click();
        if (p.IsActive) // the shelf spins a tape only when you point at it
            button.MouseEnter += (_, _) => tape.SpinBy(140, 0.9);
        return button;
    }
}

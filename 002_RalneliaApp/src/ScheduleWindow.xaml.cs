/*
 * Dialog that edits one cue's schedule. The constructor loads the cue's start and end into local
 * date pickers and, for timed cues, into HH:mm text boxes. OK writes either a timed or a date-only
 * schedule back to the cue, and Clear removes it. Both set Changed and DialogResult, which closes
 * a modally shown dialog. Validation failures show a message in Message and leave the dialog open.
 */
using System.Windows;
using System.Windows.Controls;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

// 条目安排——给单条条目设开始结束时间。
public partial class ScheduleWindow : Window
{
    private readonly Cue _cue;

    /// 是否改过——关窗前看
    public bool Changed { get; private set; }

    /// dateLabel 作窗口标题；title 为空时标题行只显示 dateLabel
    public ScheduleWindow(Cue cue, string title, string dateLabel)
    {
        InitializeComponent();
        _cue = cue;
        Title = dateLabel;
        Heading.Text = string.IsNullOrWhiteSpace(title) ? dateLabel : $"{dateLabel}：{title}";
        DateTime start = cue.ScheduleStart?.ToLocalTime() ?? DateTime.Today;
        // Without a stored end, the end falls back to the start, or to the computed start when
        // neither exists. A start-only cue therefore opens as a single-day range.
        DateTime end = (cue.ScheduleEnd ?? cue.ScheduleStart)?.ToLocalTime() ?? start;
        StartDay.SelectedDate = start.Date;
        EndDay.SelectedDate = end.Date;
        Timed.IsChecked = cue.ScheduleTimed;
        if (cue.ScheduleTimed)
        {
            // Invariant "HH:mm" output is one of the forms ParseTime reads back, so OK with
            // unchanged boxes succeeds.
            StartTime.Text = start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            EndTime.Text = end.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
        UpdateTimed();
    }

    private void Timed_Changed(object sender, RoutedEventArgs e) { UpdateTimed(); }

    /// 按是否勾选「具体时间」显示或收起开始/结束时间框
    private void UpdateTimed()
    {
        if (StartTime == null) return;   // checkbox 自身的 Checked 会在 InitializeComponent 里就发生
        bool timed = Timed.IsChecked == true;
        StartTime.Visibility = EndTime.Visibility = timed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// 开始日期变了顺着推结束日期——开始更晚的结束没意义
    private void StartDay_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (EndDay == null || StartDay.SelectedDate is not { } start) return;
        // The end is pulled to the new start only when it is missing or earlier. A later end is
        // kept: moving the start from the 3rd to the 5th leaves an end on the 9th, but resets an
        // end on the 4th to the 5th.
        if (EndDay.SelectedDate is not { } end || end < start)
            EndDay.SelectedDate = start;
    }

    /// 接受 19、19:30、19：30、1930 这几种写法；解析不出就是 null
    internal static TimeSpan? ParseTime(string text)
    {
        // The full-width colon is mapped to ':' so "19：30" reaches the same formats as "19:30".
        string t = text.Trim().Replace('：', ':');
        // Example: "1930" matches "hhmm" as 19:30. The TimeSpan.FromDays(1) check keeps any
        // accepted result below 24 hours.
        if (TimeSpan.TryParseExact(t, new[] { "h\\:mm", "hh\\:mm", "hhmm", "hmm" },
                System.Globalization.CultureInfo.InvariantCulture, out TimeSpan ts) && ts < TimeSpan.FromDays(1))
            return ts;
        // Fallback for bare hours: "19" gives 19:00, while "24" or "-1" gives null.
        if (int.TryParse(t, out int hour) && hour is >= 0 and < 24)
            return TimeSpan.FromHours(hour);
        return null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (StartDay.SelectedDate is not { } startDay) { ShowMessage("选一个开始日期"); return; }
        var endDay = EndDay.SelectedDate ?? startDay;
        if (Timed.IsChecked == true)
        {
            if (ParseTime(StartTime.Text) is not { } st || ParseTime(EndTime.Text) is not { } et)
            { ShowMessage("时间按 19:00 这样填"); return; }
            // Each time is added to its own day, so a range can cross midnight. Example: start 3rd
            // 22:00, end 4th 02:00 passes, but the same day with 19:00 to 18:00 is rejected. Equal
            // times pass.
            DateTime start = startDay.Date + st, end = endDay.Date + et;
            if (end < start) { ShowMessage("结束要晚于开始"); return; }
            _cue.SetTimedSchedule(start, end);
        }
        else _cue.SetSchedule(startDay, endDay);
        Changed = true;
        DialogResult = true;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _cue.ClearSchedule();
        Changed = true;
        DialogResult = true;
    }

    private void ShowMessage(string text) { Message.Text = text; Message.Visibility = Visibility.Visible; }
}

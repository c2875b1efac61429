/*
 * Shows one item's version history in a window, lets the user record a new version with an
 * optional note, and lets them edit the notes of earlier versions. Build reads the project from
 * App.Repo again on every call, clears the panel and lays everything out afresh, so recording a
 * version calls Build once more to show the new number and list. Each change goes through
 * App.Repo.Update with a short label naming the change. Editing is turned off when the repository
 * is read-only or the project is in the trash, and only a notice is shown if the item no longer
 * exists.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>一条的版本：记一个新版本（带一句改了什么），改以前版本的备注。</summary>
public sealed class VersionWindow : Window
{
    private readonly Guid _projectId;
    private readonly Guid _cueId;
    /// <summary>
    /// One panel for the whole life of the window: Build empties and refills it rather than making
    /// a new one, so it stays the panel handed to Ui.DoneFrame.
    /// </summary>
    private readonly StackPanel _panel = new() { Margin = new Thickness(22) };

    public VersionWindow(Guid project, Guid cue)
    {
        _projectId = project;
        _cueId = cue;
        Title = "版本";
        Width = 460; Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Theme.Bg1;
        // 焦点还在某一版的备注框里就关窗，先把它交出去，那一格的改动才会存下。
        Ui.DoneFrame(this, _panel);
        Build();
    }

    private void Build()
    {
        // Clearing first lets Build run again after every change without stacking duplicate rows.
        _panel.Children.Clear();
        var p = App.Repo.Get(_projectId);
        // A missing project (p is null) and a missing item both end up here.
        if (p?.Items.FirstOrDefault(c => c.Id == _cueId) is not { } cue)
        {
            _panel.Children.Add(Ui.Muted("这一条已经不在了。", 13));
            return;
        }
        var editable = !App.Repo.IsReadOnly && !p.IsDeleted;
        var v = p.Vocabulary;
        // Falls back from title to number to the vocabulary's generic item name; for example, an
        // empty title with number "12" gives "12".
        var name = cue.Title.Length > 0 ? cue.Title : cue.Number.Length > 0 ? cue.Number : v.ItemName;
        Title = $"版本：{name}";
        _panel.Children.Add(new TextBlock
        {
            Text = name, FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        _panel.Children.Add(new TextBlock
        {
            Text = $"现在是 v{cue.Version} · {v.Title(p.StageIndex(cue))}", FontSize = 12,
            Foreground = Theme.Text2, Margin = new Thickness(0, 2, 0, 14),
        });

        // ---- 记一版 ----
        var next = cue.Version + 1;
        // The labels are fixed at build time, so they only stay right because Build runs again
        // after each recorded version; with cue.Version 3, every label here reads v4.
        _panel.Children.Add(Ui.SectionTitle($"记 v{next}"));
        var note = new TextBox { TextWrapping = TextWrapping.Wrap, IsEnabled = editable };
        AutomationProperties.SetName(note, $"v{next} 改了什么");
        var add = new Button
        {
            Content = $"记 v{next}", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0), IsEnabled = editable,
        };
        if (TryFindResource("AccentButtonStyle") is Style accent) add.Style = accent;
        // Trims the note, and an empty note is still recorded. The version is added inside one
        // repository update labelled with the new number, then the window is rebuilt so the next
        // number and the new row appear.
        void AddVersion()
        {
            var text = note.Text.Trim();
            App.Repo.Update(_projectId, x => x.AddVersion(_cueId, text), $"记 v{next}");
            Build();
        }
        add.Click += (_, _) => AddVersion();
        // Enter in the note box records the version, the same as the button.
        note.KeyDown += (_, e) => { if (e.Key == Key.Enter && editable) { e.Handled = true; AddVersion(); } };
        _panel.Children.Add(new TextBlock { Text = "这一版改了什么（可以不填）", FontSize = 12, Foreground = Theme.Text2, Margin = new Thickness(0, 0, 0, 4) });
        _panel.Children.Add(note);
        _panel.Children.Add(add);
        _panel.Children.Add(Ui.Muted($"记下以后，这一条会到「{v.Title(v.RevisionIndex)}」这一步。", 11));

        // ---- 以前的版本 ----
        _panel.Children.Add(new Border { Height = 18 });
        _panel.Children.Add(Ui.SectionTitle("以前的版本", $"{cue.Versions.Count} 版"));
        // Returning here is safe only because the history list is the last thing Build adds.
        if (cue.Versions.Count == 0)
        {
            _panel.Children.Add(Ui.Muted("还没有记过版本，现在是最初的 v1。"));
            return;
        }
        // Newest first, the way the version number is read in the grid.
        foreach (var version in Enumerable.Reverse(cue.Versions))
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var head = new StackPanel { Width = 96, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 8, 0) };
            head.Children.Add(new TextBlock { Text = $"v{version.Number}", FontFamily = Ui.Mono, FontWeight = FontWeights.SemiBold });
            // Dates are shown in local time with minute precision.
            head.Children.Add(new TextBlock { Text = version.Date.ToLocalTime().ToString("yyyy.MM.dd HH:mm"), FontSize = 11, Foreground = Theme.Text3 });
            DockPanel.SetDock(head, Dock.Left);
            row.Children.Add(head);
            var box = new TextBox { Text = version.Note, TextWrapping = TextWrapping.Wrap, IsEnabled = editable };
            AutomationProperties.SetName(box, $"v{version.Number} 的备注");
            var versionId = version.Id;
            // Written on leaving the box; SetVersionNote itself ignores an unchanged note, so no
            // empty undo step is recorded.
            box.LostFocus += (_, _) =>
            {
                var text = box.Text;
                App.Repo.Update(_projectId, x => x.SetVersionNote(_cueId, versionId, text), $"改 v{version.Number} 的备注");
            };
            row.Children.Add(box);
            _panel.Children.Add(row);
        }
    }
}

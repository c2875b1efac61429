using System.Windows;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.App;

/// Screenshot harness for the Ralnelia-Dev build only: with RALNELIA_SHOT set it seeds demo data, renders
/// the window to that path, and exits.
internal static class DevShot
{
    public static void Attach(MainWindow window)
    {
        // Does nothing outside the dev flavour or when RALNELIA_SHOT is unset or empty, so ordinary
        // runs are unaffected.
        if (!AppFlavor.IsDev || Environment.GetEnvironmentVariable("RALNELIA_SHOT") is not { Length: > 0 } path) return;
        // RALNELIA_SHOT_SIZE reads as "WIDTHxHEIGHT", for example "1280x800"; anything else leaves
        // the window size alone.
        if (Environment.GetEnvironmentVariable("RALNELIA_SHOT_SIZE") is { } size && size.Split('x') is [var w, var h]
            && double.TryParse(w, out var dw) && double.TryParse(h, out var dh))
        { window.Width = dw; window.Height = dh; }
        // Seeds only into an empty repository, so existing data is never mixed with demo projects.
        if (Environment.GetEnvironmentVariable("RALNELIA_SHOT_DEMO") == "1" && App.Repo.AllProjects.Count == 0)
            Seed();
        // Links a folder to the picked project and expands the listed entries in it.
        if (Environment.GetEnvironmentVariable("RALNELIA_SHOT_LINK") is { Length: > 0 } link
            && Environment.GetEnvironmentVariable("RALNELIA_SHOT_PICK") is { Length: > 0 } pick
            && App.Repo.Projects.FirstOrDefault(p => p.Name.Contains(pick)) is { } picked)
        {
            App.Folders.Set(picked.Id, link);
            // RALNELIA_SHOT_OPEN is a semicolon-separated list; empty pieces are dropped.
            foreach (var open in (Environment.GetEnvironmentVariable("RALNELIA_SHOT_OPEN") ?? "")
                         .Split(';', StringSplitOptions.RemoveEmptyEntries))
                App.Marks.SetExpanded(picked.Id, open, true);
        }
        // Background priority waits until layout and rendering have settled after Loaded before
        // navigating.
        window.Loaded += (_, _) => window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            window.ShotNavigate(Environment.GetEnvironmentVariable("RALNELIA_SHOT_NAV"),
                int.TryParse(Environment.GetEnvironmentVariable("RALNELIA_SHOT_SELECT"), out var i) ? i : 0);
            // The delay gives the navigated view time to finish loading before the capture.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // Desk widget shot: open it on its own and capture that window, not the hub behind it.
                if (Environment.GetEnvironmentVariable("RALNELIA_SHOT_DESK") is { } desk2
                    && DeskWidget.Sizes.ContainsKey(desk2))
                {
                    ViewPrefs.DeskSize = desk2;
                    ViewPrefs.DeskContent = Environment.GetEnvironmentVariable("RALNELIA_SHOT_DESK_CONTENT") ?? "today";
                    var desk = new DeskWidget();
                    desk.Show();
                    desk.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        var dpi = VisualTreeHelper.GetDpi(desk);
                        // The bitmap is sized in device pixels: at 150% scaling a 300x200 widget
                        // becomes 450x300.
                        var rtb = new RenderTargetBitmap(
                            (int)(desk.ActualWidth * dpi.DpiScaleX), (int)(desk.ActualHeight * dpi.DpiScaleY),
                            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                        rtb.Render((Visual)desk.Content);
                        var png = new PngBitmapEncoder();
                        png.Frames.Add(BitmapFrame.Create(rtb));
                        using (var fs = File.Create(path)) png.Save(fs);
                        Application.Current.Shutdown();
                    }));
                    return;
                }
                // A dialog window of its own, for the dialog pass.
                var others = Environment.GetEnvironmentVariable("RALNELIA_SHOT_WINDOW");
                if (others is { Length: > 0 })
                {
                    // RALNELIA_SHOT_WINDOW reads as "kind:argument", for example "settings:general";
                    // the argument may contain further colons.
                    var parts = others.Split(':', 2);
                    Window dialog = parts[0] switch
                    {
                        "settings" => new SettingsWindow(parts.ElementAtOrDefault(1) ?? "general") { Owner = window },
                        "archive" => new ArchiveWindow(App.Repo.Projects.Where(p => p.Name.Contains(parts.ElementAtOrDefault(1) ?? "")).Take(3).ToList()) { Owner = window },
                        _ => new Window { Owner = window },
                    };
                    dialog.Show();
                    // Gives the dialog time to lay out and render before it is captured.
                    var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.8) };
                    wait.Tick += (_, _) => { wait.Stop(); Save(dialog, path); Application.Current.Shutdown(); };
                    wait.Start();
                    return;
                }
                if (Environment.GetEnvironmentVariable("RALNELIA_SHOT_CARD") is { Length: > 0 } cardFor
                    && App.Repo.AllProjects.FirstOrDefault(p => p.Name == cardFor) is { } forProject)
                {
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(
                        ShareProgressWindow.Render(forProject, (true, true, true))));
                    using (var fs = File.Create(path)) png.Save(fs);
                } else Save(window, path);
                Application.Current.Shutdown();
            };
            timer.Start();
        }));
    }

    /// Renders the window's content, margins included, over the window background, so the capture
    /// leaves out the window frame.
    private static void Save(Window window, string path)
    {
        if (window.Content is not FrameworkElement view) return;
        var dpi = VisualTreeHelper.GetDpi(window);
        // Margins are added because ActualWidth excludes them; a 400-wide view with 20 on each
        // side gives 440.
        var width = view.ActualWidth + view.Margin.Left + view.Margin.Right;
        var height = view.ActualHeight + view.Margin.Top + view.Margin.Bottom;
        var rtb = new RenderTargetBitmap(
            (int)(width * dpi.DpiScaleX), (int)(height * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawRectangle(window.Background, null, new Rect(0, 0, width, height));
            ctx.DrawRectangle(new VisualBrush(view)
            {
                Viewbox = new Rect(-view.Margin.Left, -view.Margin.Top, width, height),
                ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
            }, null, new Rect(0, 0, width, height));
        }
        rtb.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        // Creates the target folder first, so a path into a new directory still saves.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static void Seed()
    {
        var repo = App.Repo;
        // Disposing this scope at the end of Seed restores normal undo recording.
        using var quiet = repo.WithoutUndo();         // demo data mustn't pile Undo history onto the real one
        var work = repo.EnsureRoot("work");
        var schedule = repo.EnsureRoot("schedule");
        var adGroup = repo.AddFolder("work", "广告");
        repo.AddFolder("work", "电影");
        Guid MakeShoot(string name, Guid type, int cues, int done, int deadlineDays = 0, bool star = false)
        {
            var p = new Project(name, type) { IsFocused = star };
            string[] names = ["片头", "主题曲", "过场", "片尾", "彩蛋", "预告"];
            // Cue names repeat in order once the six are used up, so any cue count works.
            for (var i = 0; i < cues; i++) p.AddCue(names[i % names.Length]);
            // Marks the first done cues as finished at the last stage; done must not exceed cues.
            for (var i = 0; i < done; i++) p.SetCueStage(p.Items[i].Id, p.Vocabulary.LastIndex);
            // A deadline of zero days means no deadline, so a due-today deadline cannot be seeded
            // here.
            if (deadlineDays != 0) p.Deadline = DateTime.Today.AddDays(deadlineDays).ToUniversalTime();
            return repo.Add(p);
        }
        var score = MakeShoot("雾港 OST", work, 6, 2, 3, star: true);
        // Rich detail on one item: notes and a log entry.
        repo.Update(score, p =>
        {
            p.Notes = "导演：周三前要第二版\n录音棚：B 棚，晚上 7 点以后";
            p.AddLog("第一版交给导演了");
        });
        var habits = repo.EnsureRoot("habit");
        var sport = MakeShoot("每天练琴", habits, 0, 0);
        repo.Update(sport, p =>
        {
            p.JoinCheckIn(DateTime.Today.AddDays(-6), "total", 30, true, true);
            p.SetCheckIn(LocalDays.Today, 45, "音阶 + 练习曲");
        });
        MakeShoot("夏日短片配乐", work, 4, 1, -2);
        MakeShoot("汽车广告 30 秒", adGroup, 3, 1, 1);
        MakeShoot("饮料广告", adGroup, 2, 0);
        MakeShoot("周末音乐节", schedule, 2, 0, 5);
        // A tutoring course with two weekly slots and a fee, created through the same paths real use
        // takes, so the screenshot covers the feature intact.
        var course = CourseSettings.New(DateTime.Today.AddDays(-14));
        course.Slots.Add(new CourseSlot { Weekday = (int)DayOfWeek.Wednesday, StartMinute = 19 * 60, DurationMinutes = 90 });
        course.Slots.Add(new CourseSlot { Weekday = (int)DayOfWeek.Friday, StartMinute = 10 * 60, DurationMinutes = 60 });
        course.IsTeacher = true;
        course.FeePerLesson = 300;
        var kid = CourseRules.CreateCourse("钢琴课 · 小林", repo.EnsureRoot("course"), course);
        // Fee and Paid start hidden, so the shot opens them the way real use does.
        kid.Vocabulary.Columns = kid.Vocabulary.ShownColumns.Union(["fee", "paid"]).ToList();
        kid.Vocabulary.FeeIncoming = true;
        repo.Add(kid);
        // Upkeep runs after Add, on the stored project, as it would for a course the user creates.
        repo.Update(kid.Id, p => CourseRules.UpkeepCourse(p));
        // The festival gets two timed shows with a place and fees, one of them paid.
        repo.Update(repo.AllProjects.First(p => p.Name == "周末音乐节").Id, p =>
        {
            p.Vocabulary.Columns = ["schedule", "place", "fee", "paid"];
            // Uses the first two items, which exist because the festival was made with two cues.
            p.Items[0].SetTimedSchedule(DateTime.Today.AddHours(20), DateTime.Today.AddHours(22));
            p.Items[0].Place = "Livehouse";
            p.Items[0].Fee = 2000;
            p.Items[1].SetTimedSchedule(DateTime.Today.AddDays(3).AddHours(19), DateTime.Today.AddDays(3).AddHours(21));
            p.Items[1].Fee = 1500;
            p.Items[1].Paid = true;
            p.Touch();
        });
        var done2 = MakeShoot("毕业作品", work, 3, 3);
        repo.Update(done2, p => p.SetStatus("done"));
        var archived = MakeShoot("去年的专辑", work, 2, 2);
        // Archived twenty days ago, so it appears among older archived work rather than as just
        // archived.
        repo.Update(archived, p => { p.SetStatus("done"); p.ArchivedAt = DateTime.UtcNow.AddDays(-20); });
        var gone = MakeShoot("删掉的试听", work, 1, 0);
        repo.MoveToTrash([gone]);
    }
}

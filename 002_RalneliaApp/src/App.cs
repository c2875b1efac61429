/*
 * Builds the process-wide services at startup, exposes them as static properties, and runs
 * periodic housekeeping while the app is open. The repository is created first over the data
 * directory, and the account service, update checker and folder helpers all work against its
 * directory. The sync engine takes a delegate, so it reads the account's session and the update
 * checker's block flag on each sync rather than keeping copies. Startup housekeeping finishes
 * before the main window is shown, and sync starts only after the account has been refreshed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Ralnelia.Core.Account;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;
using Ralnelia.Core.Sync;

namespace Ralnelia.App;

/// Process-wide handles. One library, one sync engine, one window.
public partial class App : System.Windows.Application
{
    public static ProjectRepository Repo { get; private set; } = null!;
    public static AccountService Account { get; private set; } = null!;
    public static SyncEngine Sync { get; private set; } = null!;
    public static LocalFolders Folders { get; private set; } = null!;
    public static FolderMarks Marks { get; private set; } = null!;
    public static UpdateChecker Updates { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(
                System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
        // Any exception that reaches the dispatcher is shown to the user and marked handled, so
        // the app keeps running instead of terminating.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, "Ralnelia 出错了",
                icon: MessageBoxImage.Error);
            args.Handled = true;
        };

        var server = AppFlavor.Server;
        Repo = new ProjectRepository(new LibraryStore(AppFlavor.DataDirectory));
        Account = new AccountService(server, Repo.Directory, new WindowsCredentialStore(server))
            { AppVersion = AppFlavor.Version };
        // The session is read from the account on every sync.
        Sync = new SyncEngine(Repo, () => Account.SyncSession)
        {
            ResolveAccountConflict = (previous, next) =>
                Task.FromResult(System.Windows.Application.Current.Dispatcher.Invoke(
                    () => AccountConflictDialog.Ask(previous, next))),
        };
        // Attach can only run here, because Sync is assigned just above and the engine was built
        // after Account already existed.
        Account.Attach(Sync);
        Updates = new UpdateChecker(AppFlavor.Version, Repo.Directory, AppFlavor.UpdateFeed);
        // A delegate, so each check reads the update checker's current value instead of one fixed
        // at startup.
        Sync.IsSyncBlocked = () => Updates.SyncBlocked;
        Folders = new LocalFolders(Repo.Directory);
        Marks = new FolderMarks(Repo.Directory);
        // Every repository change prunes the local folders against the ids that exist at that
        // moment, just like the startup call below.
        Repo.Changed += _ => Prune();

        Theme.Load();
        TitleBar.Hook();
        Repo.PurgeExpiredTrash();
        Prune();
        SettleCourses();
        Backups.SnapshotIfNeeded(Repo.Store);

        // Settle courses and take backups periodically while the app runs.
        var settle = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        settle.Tick += (_, _) => { SettleCourses(); Backups.SnapshotIfNeeded(Repo.Store); };
        settle.Start();

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        DeskWidgetHost.Start(window);

        // The warning is shown once the window exists, so it is owned by and centred on that
        // window.
        if (Repo.IsReadOnly)
            MessageBox.Show(window, "数据文件读不出来，现在是只读模式，改动不会保存。\n" +
                "原文件已备份在：\n" + Repo.Directory, "Ralnelia", icon: MessageBoxImage.Warning);

        _ = StartSyncAsync();
        UpdatePrompt.Start();
        _ = Account.RefreshFoundersAsync();
    }

    private static void SettleCourses()
    {
        if (Repo.IsReadOnly) return;
        // Upkeep is first tried on a clone, and only projects whose upkeep returns true go through
        // Update, so unchanged projects never reach Update; WithoutUndo wraps every such update.
        using (Repo.WithoutUndo())
            foreach (var project in Repo.Projects.Where(p => p.Course != null))
                if (CourseRules.UpkeepCourse(project.Clone()))
                    Repo.Update(project.Id, p => CourseRules.UpkeepCourse(p));
    }

    private static async Task StartSyncAsync()
    {
        // Sync.Start waits for this refresh to complete, so the first sync reads the refreshed
        // session.
        await Account.RefreshAsync();
        Sync.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The sync engine is disposed before the base exit handling runs.
        Sync.Dispose();
        base.OnExit(e);
    }

    internal static void Prune()
    {
        // Skipped in read-only mode, where nothing is written.
        if (!Repo.IsReadOnly) Folders.Prune(Repo.AllProjects.Select(p => p.Id));
    }
}

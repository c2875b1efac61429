using System.Windows;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>One check-in timer for the whole app; it follows you between windows.</summary>
internal static class CheckInTimers
{
    static CheckInTimerState? _timer;
    static bool _loaded;

    public static event Action? Changed;

    public static CheckInTimerState? Current
    {
        get
        {
            // Lazy load on first read, so the saved timer survives restarts; _loaded stays true
            // even when Load yields null, so a missing timer is not reloaded each time.
            if (!_loaded) { _timer = CheckInTimerState.Load(App.Repo.Directory); _loaded = true; }
            return _timer;
        }
        set
        {
            _timer = value;
            _loaded = true;
            // Every assignment persists, including null, then notifies listeners.
            CheckInTimerState.Save(App.Repo.Directory, value);
            Changed?.Invoke();
        }
    }

    public static void StartOrToggle(Guid projectId)
    {
        var now = DateTime.UtcNow;
        // No timer starts one; a running timer pauses; a paused one resumes.
        Current = Current is not { } t ? CheckInTimerState.Started(projectId, now)
            : t.IsRunning ? t.Paused(now)
            : t.Resumed(now);
    }

    /// <summary>Turn the timer into minutes: straight onto the day's entry, or, when they need
    /// confirming, the editor with the minutes ready (plus any already logged that day).</summary>
    public static void Finish(Window? owner)
    {
        if (Current is not { } t || App.Repo.IsReadOnly) return;
        var finish = t.Finished(DateTime.UtcNow);
        // Cleared before the editor opens or the entry is updated, so the timer is gone even if
        // the dialog is cancelled.
        Current = null;
        if (finish.NeedsConfirm)
        {
            var existing = App.Repo.Get(finish.ProjectId)?.CheckIns
                .FirstOrDefault(c => c.Day == finish.Day)?.Minutes ?? 0;
            new CheckInEditorWindow(finish.ProjectId, finish.Day, finish.Minutes + existing) { Owner = owner }.ShowDialog();
        }
        else
        {
            App.Repo.Update(finish.ProjectId, x => x.AddCheckInMinutes(finish.Day, finish.Minutes));
        }
    }
}

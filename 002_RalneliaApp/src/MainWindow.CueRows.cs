using Ralnelia.Core.Model;

namespace Ralnelia.App;

public partial class MainWindow
{
    // 一次 ReloadDetail 的每一行都出自同一个项目：跟着那次新建的 _columns 只取一次，不为每行克隆一遍。
    private (CueColumns? Columns, Project? Project) _rowSource;

    /// <summary>详情表格的一行：当前项目里的这条 Cue（阶段、词表、自定义列都按这个项目算）。</summary>
    private CueRow Row(Cue cue)
    {
        // The pair is refreshed only when _columns has been replaced, so all rows of one reload
        // share a single Selected lookup.
        if (_rowSource.Project is null || !ReferenceEquals(_rowSource.Columns, _columns))
            _rowSource = (_columns, Selected);
        return new CueRow(_rowSource.Project!, cue);
    }
}

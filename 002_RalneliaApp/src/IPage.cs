namespace Ralnelia.App;

/// <summary>可被 Shell 调度的页面。</summary>
public interface IPage
{
    /// <summary>重新加载数据（回到本页时调用；没东西可缓存就空实现）。</summary>
    void Refresh();
}

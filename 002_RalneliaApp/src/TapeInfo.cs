namespace Ralnelia.App;

/// <summary>右侧磁带牌所需的字段快照(值类型,跨线程安全可传)。</summary>
public sealed record TapeInfo(
    string Name,
    string Kind,
    string Summary,
    double Progress,
    string ColorHex,
    bool Focused,
    bool Overdue,
    bool HasProgress);

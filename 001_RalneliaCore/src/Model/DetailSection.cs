namespace Ralnelia.Core.Model;

/// <summary>详情页醒目大按钮</summary>
public enum DetailPrimary { None, Restore, Archive, MarkDone, Advance }

/// <summary>命名子文件夹规则</summary>
public enum FolderPathRule { Name = 0, TypeName = 1, TypeYearName = 2 }

namespace Ralnelia.Core.Model;

/// <summary>归档时去向：源位置 / 固定目录 / 每次询问</summary>
public enum ArchiveDestination { InPlace = 0, Directory = 1, Choose = 2 }

/// <summary>归档时子文件夹</summary>
public enum ArchiveSubfolder { YearMonth = 0, Year = 1, Type = 2, None = 3 }

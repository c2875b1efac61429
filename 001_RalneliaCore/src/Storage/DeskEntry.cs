namespace Ralnelia.Core.Storage;

/// <summary>One desktop-folder entry: its path, name, whether it is a folder, last write time and size in bytes.</summary>
public sealed record DeskEntry(string Path, string Name, bool IsFolder, DateTime Modified, long Size);

namespace MiteTec.Core;

/// <summary>
/// Guards for paths the manager writes to or reads from: no symbolic link or reparse point is
/// ever followed.
/// </summary>
public static class PathSafety
{
    public static string Normalize(string path) => Path.GetFullPath(path);

    /// <summary>
    /// Throws when the path or any folder above it is a link. Parts that do not exist yet pass.
    /// </summary>
    public static void AssertNoLinks(string path)
    {
        for (var current = Normalize(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (IsLink(current))
            {
                throw new InvalidDataException($"路径包含符号链接或重解析点，已停止操作：{current}");
            }
        }
    }

    /// <summary>
    /// Throws when the folder, a folder above it or anything inside it is a link. A path that does
    /// not exist yet passes.
    /// </summary>
    public static void AssertTreeSafe(string directory)
    {
        AssertNoLinks(directory);
        if (!Directory.Exists(directory))
        {
            return;
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
        {
            if (IsLink(entry))
            {
                throw new InvalidDataException($"目录中包含符号链接或重解析点，已停止操作：{entry}");
            }
        }
    }

    /// <summary>
    /// Copies a folder's files and subfolders into a new folder; an existing file at the target
    /// stops the copy.
    /// </summary>
    public static void CopyTree(string from, string to)
    {
        AssertTreeSafe(from);
        AssertNoLinks(to);
        Directory.CreateDirectory(to);
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        }
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), false);
        }
    }

    private static bool IsLink(string path)
    {
        var info = new FileInfo(path);
        // LinkTarget also finds a link whose target is gone.
        return info.LinkTarget is not null || (info.Exists || Directory.Exists(path)) && (info.Attributes & FileAttributes.ReparsePoint) != 0;
    }
}

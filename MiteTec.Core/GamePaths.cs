/*
 * Resolve turns a selected folder into the _forever_ game directory. It accepts the install root,
 * _forever_ itself, or its Interface or AddOns subfolder. It then requires the directory to exist
 * and to hold a known game executable or app bundle, and it checks the directory and its AddOns
 * path for links. IsGameRunning scans running processes for the game.
 */
namespace MiteTec.Core;
public static class GamePaths {
  public static string Resolve(string? selection) {
    if (string.IsNullOrWhiteSpace(selection)) throw new InvalidDataException("请先选择魔兽世界安装目录。");
    // Surrounding whitespace and quotes are stripped, so a pasted quoted path still resolves.
    var path = Path.TrimEndingDirectorySeparator(PathSafety.Normalize(selection.Trim().Trim('"')));
    if (!Directory.Exists(path)) throw new DirectoryNotFoundException("选择的目录不存在，请重新选择。");
    // Stepping up from AddOns and then Interface turns _forever_/Interface/AddOns into _forever_.
    if (Path.GetFileName(path).Equals("AddOns", StringComparison.OrdinalIgnoreCase)) path = Directory.GetParent(path)?.FullName ?? path;
    if (Path.GetFileName(path).Equals("Interface", StringComparison.OrdinalIgnoreCase)) path = Directory.GetParent(path)?.FullName ?? path;
    // A selected install root has _forever_ appended.
    if (!Path.GetFileName(path).Equals("_forever_", StringComparison.OrdinalIgnoreCase)) path = Path.Combine(path, "_forever_");
    if (!Directory.Exists(path) || !Path.GetFileName(path).Equals("_forever_", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("未找到 _forever_。请选择国服《魔兽世界：无限》的游戏目录。");
    PathSafety.AssertNoLinks(path);
    if (!Directory.EnumerateFileSystemEntries(path).Any(p => (File.Exists(p) && new[] { "Wow.exe", "WowClassic.exe", "Wow-64.exe", "WowClassicT.exe", "WowT.exe", "WowB.exe" }.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)) || (Directory.Exists(p) && new[] { "World of Warcraft.app", "World of Warcraft Classic.app" }.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))))
      throw new InvalidDataException("该 _forever_ 目录没有找到魔兽世界程序，请选择完整的游戏安装目录。");
    PathSafety.AssertNoLinks(AddonsDirectory(path));
    return path;
  }
  public static string AddonsDirectory(string gameDirectory) => Path.Combine(gameDirectory, "Interface", "AddOns");
}
public static class GameProcesses {
  private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase){ "Wow", "Wow-64", "WowClassic", "WowClassicT", "WowT", "WowB", "World of Warcraft", "World of Warcraft Classic" };
  public static bool IsGameRunning() {
    // A process that exits or denies access is skipped. Failing to enumerate processes becomes an
    // IOException. Besides the exact names, any name starting with "World of War" matches.
    try { foreach (var p in System.Diagnostics.Process.GetProcesses()) using (p) try { if (Names.Contains(p.ProcessName) || p.ProcessName.StartsWith("World of War", StringComparison.OrdinalIgnoreCase)) return true; } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } return false; } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or PlatformNotSupportedException) { throw new IOException("无法检查游戏进程，暂缓安装。请关闭游戏后重试。", ex); }
  }
}

/*
 * Derives every data file location from one telveTia folder under the roaming application-data
 * directory, computed once at type initialization. AppConfig reads ConfigPath and creates DataDir
 * before saving.
 */
namespace Elvavio.Engine.Persistence;

/// <summary>集中维护 AppData 下的数据目录约定。</summary>
public static class AppPaths
{
    /// <summary>telveTia 数据根目录。</summary>
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "telveTia");

    /// <summary>图标资源数据库。</summary>
    public static readonly string IconDbPath = Path.Combine(DataDir, "iconstore.db");

    public static readonly string ConfigPath = Path.Combine(DataDir, "config.json");

    /// <summary>Recovery 数据目录。</summary>
    public static readonly string RecoveryDir = Path.Combine(DataDir, "Recovery");
}

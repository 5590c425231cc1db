/*
 * Forwards the developer-device check to App.IsDevEnvironment.
 */
namespace telveTia;

/// <summary>开发者设备判定（与 App.IsDevEnvironment 同一规则）。</summary>
internal static class DeviceInfo
{
    public static bool IsDeveloperDevice() => App.IsDevEnvironment();
}

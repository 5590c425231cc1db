/*
 * Maps a login denial reason to a one-line Chinese message for display, with None mapping to an
 * empty string.
 */
namespace Elvavio.Engine.Persistence;

/// <summary>登录受限原因的一行提示文案。</summary>
public static class LoginDenyText
{
    /// <summary>
    /// SessionExpired and Expired share one message, and any value not listed falls through to a
    /// generic prompt to log in again.
    /// </summary>
    public static string Short(LoginDenyReason reason) => reason switch
    {
        LoginDenyReason.None => string.Empty,
        LoginDenyReason.NotLoggedIn => "尚未登录，请先登录",
        LoginDenyReason.DeviceNotRegistered => "本机不是上次登录的电脑，请重新登录",
        LoginDenyReason.DeviceMismatch => "设备校验未通过，请重新登录",
        LoginDenyReason.DeviceDisabled => "本机登录已被停用，可在用户中心重新启用",
        LoginDenyReason.DeviceExpired => "本机登录授权已到期，可在用户中心续期",
        LoginDenyReason.SessionExpired or LoginDenyReason.Expired => "登录已过期，请重新登录",
        _ => "登录状态异常，请重新登录",
    };
}

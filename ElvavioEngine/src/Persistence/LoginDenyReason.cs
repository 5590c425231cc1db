namespace Elvavio.Engine.Persistence;

/// <summary>
/// Defines the application-facing login state.
/// </summary>
public enum LoginDenyReason
{
    /// <summary>
    /// None means login is allowed; later members take implicit consecutive values.
    /// </summary>
    None = 0,
    NotLoggedIn                  ,
    DeviceNotRegistered      ,
    DeviceDisabled           ,
    SessionExpired ,
    Expired,
    Unknown,
    DeviceExpired,
    DeviceMismatch
}

namespace TaltaTra.Services;

/// <summary>当前播放器会话给授权提供方使用的桥接启动快照。</summary>
internal sealed record DeviceLicenseProviderBootstrap(
    string DeviceBindingHash,
    string ShellSessionId,
    string SessionPipeName);

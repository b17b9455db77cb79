/*
 * Defines the shapes that System.Text.Json binds for the downloadable component catalog and for
 * the identity of an installed component. The catalog holds one optional manifest per companion
 * kind. Each manifest carries a version, checksum, size, protocol range and a mirror list for each
 * drive. An installed copy is described by a smaller record with the same identity and protocol
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaTra.Services.ComponentDownloads;

/// <summary>
/// Every slot is nullable, so a catalog without a companion's key still deserializes and leaves
/// that slot null.
/// </summary>
public sealed class ComponentCatalog
{
    [JsonPropertyName("录制伴侣")] public RecordingComponentManifest? RecordingCompanion { get; set; }
    [JsonPropertyName("系统伴侣")] public RecordingComponentManifest? SystemCompanion { get; set; }
    [JsonPropertyName("桌面伴侣")] public RecordingComponentManifest? DesktopCompanion { get; set; }
    [JsonPropertyName("游戏伴侣")] public RecordingComponentManifest? GameCompanion { get; set; }
}

public sealed class RecordingComponentManifest
{
    [JsonPropertyName("component_id")] public string ComponentId { get; set; } = string.Empty;
    [JsonPropertyName("build_id")] public string BuildId { get; set; } = string.Empty;
    [JsonPropertyName("minimum_safe_version")] public string MinimumSafeVersion { get; set; } = string.Empty;
    /// <summary>
    /// The protocol bounds default to 1, so a manifest without them reads as supporting protocol 1
    /// only.
    /// </summary>
    [JsonPropertyName("protocol_min")] public int ProtocolMin { get; set; } = 1;
    [JsonPropertyName("protocol_max")] public int ProtocolMax { get; set; } = 1;
    [JsonPropertyName("版本")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("文件名")] public string FileName { get; set; } = string.Empty;
    [JsonPropertyName("SHA256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("文件大小")] public long FileSize { get; set; }
    [JsonPropertyName("启用安装")] public bool InstallationEnabled { get; set; }
    /// <summary>
    /// The mirror lists start empty, so a manifest without a drive's key gives an empty list
    /// instead of null.
    /// </summary>
    [JsonPropertyName("小飞机网盘")] public List<string> FeijipanSources { get; set; } = new();
    [JsonPropertyName("蓝奏云网盘")] public List<string> LanzouSources { get; set; } = new();
    [JsonPropertyName("123网盘")] public List<string> Pan123Sources { get; set; } = new();
    [JsonPropertyName("兜底直链")] public string FallbackDirectSource { get; set; } = string.Empty;
}

public sealed class LocalComponentVersion
{
    [JsonPropertyName("版本")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("component_id")] public string ComponentId { get; set; } = string.Empty;
    [JsonPropertyName("build_id")] public string BuildId { get; set; } = string.Empty;
    [JsonPropertyName("protocol_min")] public int ProtocolMin { get; set; } = 1;
    [JsonPropertyName("protocol_max")] public int ProtocolMax { get; set; } = 1;
    [JsonPropertyName("integrity_required")] public bool IntegrityRequired { get; set; }
}

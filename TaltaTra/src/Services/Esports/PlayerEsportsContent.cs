/*
 * Holds the esports booking page's content: two service-tier pages with tab rectangles, two order
 * actions with button rectangles and status text, built-in default content, and the rules for
 * order links. A content definition carries its own host list, which starts as a copy of the
 * default hosts. Before a link is opened, IsAllowedActionUrl checks it with TryGetHttpsUri and
 * then looks up its host in a host list that has passed ValidateWebHosts.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace TaltaTra.Services.Esports;

/// <summary>
/// Rectangle as left, top, width and height. In the defaults it sits in canvas space, e.g. the
/// first tab spans x 56 to 673 of the 1360-wide canvas.
/// </summary>
internal sealed record PlayerEsportsBounds(double Left, double Top, double Width, double Height);

internal sealed record PlayerEsportsPageDefinition
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string AccessibilityText { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to a 1×1 rectangle at the origin, so bounds are never null.
    /// </summary>
    public PlayerEsportsBounds TabBounds { get; init; } = new(0, 0, 1, 1);
}

internal sealed record PlayerEsportsOrderAction
{
    public bool Enabled { get; init; }
    /// <summary>
    /// Unless set, an action starts disabled with kind "none" and an empty Url.
    /// </summary>
    public string Kind { get; init; } = "none";
    public string Url { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public PlayerEsportsBounds Bounds { get; init; } = new(0, 0, 1, 1);
}

internal sealed record PlayerEsportsContentDefinition
{
    /// <summary>
    /// Starts as a fresh copy of the default hosts, so WebHosts is non-null unless init sets it to
    /// null.
    /// </summary>
    private readonly string[]? webHosts = PlayerEsportsUrlPolicy.GetDefaultWebHosts();
    public int SchemaVersion { get; init; }
    public string Version { get; init; } = string.Empty;
    public int CanvasWidth { get; init; }
    public int CanvasHeight { get; init; }
    public PlayerEsportsPageDefinition Pure { get; init; } = new();
    public PlayerEsportsPageDefinition Social { get; init; } = new();
    public PlayerEsportsOrderAction ManualOrder { get; init; } = new();
    public PlayerEsportsOrderAction OnlineOrder { get; init; } = new();
    public string[]? WebHosts
    {
        // Both accessors copy the array, so neither a caller's array nor a returned array can
        // change the stored list.
        get => webHosts is null ? null : [.. webHosts];
        init => webHosts = value is null ? null : [.. value];
    }
}

internal static class PlayerEsportsDefaults
{
    internal const string BuiltInVersion = "26.10.25";
    internal const int CanvasWidth = 1360;
    internal const int CanvasHeight = 1157;

    /// <summary>
    /// Built once, when the type is first used. Both default actions keep Enabled false and an
    /// empty Url.
    /// </summary>
    internal static PlayerEsportsContent Content { get; } = new(BuiltInVersion, null, null, new PlayerEsportsContentDefinition
    {
        SchemaVersion = 1,
        Version = BuiltInVersion,
        CanvasWidth = CanvasWidth,
        CanvasHeight = CanvasHeight,
        Pure = new PlayerEsportsPageDefinition
        {
            Name = "纯血武将",
            Description = "一切为了赢和结单",
            AccessibilityText = "纯血武将价格与点单须知：匹配或下三 15 元每局，黄金 25，铂金 30，钻石 35，超凡 1/2 为 45，凡 3 神 1 为 55；2 局起点。完整规则见海报。",
            TabBounds = new(56, 205, 617, 108)
        },
        Social = new PlayerEsportsPageDefinition
        {
            Name = "文武双全",
            Description = "会打会聊，体验拉满",
            AccessibilityText = "文武双全价格与点单须知：匹配或下三 25 元每局，黄金 35，铂金 40，钻石 45，超凡以上需提前预约；2 局起点。完整规则见海报。",
            TabBounds = new(686, 205, 548, 108)
        },
        ManualOrder = new PlayerEsportsOrderAction
        {
            Title = "人工点单",
            Subtitle = "专属接待",
            Status = "尚未开放",
            Bounds = new(50, 1007, 623, 109)
        },
        OnlineOrder = new PlayerEsportsOrderAction
        {
            Title = "在线点单",
            Subtitle = "（3分钟进房）",
            Status = "即将上线",
            Bounds = new(688, 1007, 623, 109)
        }
    }, null, null);
}

internal static class PlayerEsportsUrlPolicy
{
    private static readonly string[] DefaultActionHosts =
    [
        "play-service.example", "www.play-service.example",
        "api.play-service.example",
        "work.weixin.qq.com", "u.wechat.com"
    ];

    /// <summary>
    /// Returns a new array each call, so callers can't change the shared defaults.
    /// </summary>
    internal static string[] GetDefaultWebHosts() => [.. DefaultActionHosts];

    /// <summary>
    /// Fragments are allowed here. The host is matched by its IdnHost form, ignoring case. A host
    /// list that fails validation yields false instead of throwing.
    /// </summary>
    internal static bool IsAllowedActionUrl(string value, IEnumerable<string>? allowedHosts = null)
    {
        if (!TryGetHttpsUri(value, out var uri, allowFragment: true)) return false;
        try
        {
            return ValidateWebHosts(allowedHosts ?? DefaultActionHosts).Contains(uri!.IdnHost, StringComparer.OrdinalIgnoreCase);
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    internal static string[] ValidateWebHosts(IEnumerable<string> allowedHosts)
    {
        if (allowedHosts is null) throw new InvalidDataException("电竞网页域名配置为空。");
        // Takes at most one item past the limit of 16, so an oversized or endless sequence is
        // caught without reading all of it.
        var hosts = allowedHosts.Take(17).ToArray();
        if (hosts.Length is < 1 or > 16 || hosts.Distinct(StringComparer.Ordinal).Count() != hosts.Length)
            throw new InvalidDataException("电竞网页域名数量或重复项无效。");
        var idn = new IdnMapping { UseStd3AsciiRules = true };
        foreach (var host in hosts)
        {
            if (host is null || host.Length is < 4 or > 253 ||
                host.Any(c => c is not (>= 'a' and <= 'z') and not (>= '0' and <= '9') and not '-' and not '.') ||
                IPAddress.TryParse(host, out _))
                throw new InvalidDataException("电竞网页域名必须为精确的小写公网 DNS 名称。");
            var labels = host.Split('.');
            // Each label must be 1 to 63 characters and must not start or end with a hyphen, so
            // "a..bc" and a trailing dot fail. The last label needs at least two characters, at
            // least one letter, and must not be a reserved name.
            if (labels.Length < 2 || labels.Any(label => label.Length is < 1 or > 63 ||
                label[0] == '-' || label[^1] == '-') ||
                labels[^1].Length < 2 || !labels[^1].Any(c => c is >= 'a' and <= 'z') ||
                NonPublicTopLevelNames.Contains(labels[^1]))
                throw new InvalidDataException("电竞网页域名格式无效。");
            try
            {
                // Punycode labels must round-trip unchanged through Unicode and back. IdnMapping's
                // ArgumentException is turned into InvalidDataException, so callers catch a single
                // type.
                foreach (var alabel in labels.Where(label => label.StartsWith("xn--", StringComparison.Ordinal)))
                {
                    if (!string.Equals(idn.GetAscii(idn.GetUnicode(alabel)), alabel, StringComparison.Ordinal))
                        throw new InvalidDataException("电竞网页国际域名格式无效。");
                }
            }
            catch (ArgumentException)
            {
                throw new InvalidDataException("电竞网页国际域名格式无效。");
            }
        }
        return hosts;
    }

    private static readonly HashSet<string> NonPublicTopLevelNames = new(StringComparer.Ordinal)
    {
        "localhost", "local", "localdomain", "internal", "invalid", "test",
        "example", "onion", "home", "lan", "corp", "arpa"
    };

    internal static bool TryGetHttpsUri(string? value, out Uri? uri, bool allowFragment = false)
    {
        uri = null;
        if (value is not null && value.Length is > 0 and <= 4096 && value == value.Trim() &&
            !value.Any(char.IsControl) && !value.Contains('\\') &&
            Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 && string.IsNullOrEmpty(uri.UserInfo) &&
            (allowFragment || string.IsNullOrEmpty(uri.Fragment)) && !string.IsNullOrEmpty(uri.Host)) return true;
        return false;
    }

    /// <summary>
    /// Always disallows fragments and throws InvalidDataException instead of returning false.
    /// </summary>
    internal static Uri RequireHttpsUri(string? value) =>
        TryGetHttpsUri(value, out var uri) ? uri! : throw new InvalidDataException("不支持的 HTTPS 地址。");
}

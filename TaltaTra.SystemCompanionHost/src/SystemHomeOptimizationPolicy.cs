/*
 * Decides optimization state from exactly one matching setting, then turns tune-up outcomes and
 * confirmation prompts into fixed user-facing text.
 */
using System;
using System.Collections.Generic;
using ZENBEREX.SystemCompanion.SystemLoad.Models;

namespace TaltaTra;

internal static class SystemHomeOptimizationPolicy
{
    internal const string EdgeStartupBoostId = "edge.startup-boost";

    internal static bool IsOptimized(IReadOnlyList<BackgroundSetting> settings)
    {
        BackgroundSetting? found = null;
        foreach (BackgroundSetting setting in settings)
        {
            if (!string.Equals(setting.Id, EdgeStartupBoostId, StringComparison.Ordinal))
            {
                continue;
            }

            // A second entry with the same id makes the state ambiguous, so it reports not
            // optimized.
            if (found is not null)
            {
                return false;
            }

            found = setting;
        }

        // With no match this yields false, and a single match yields its own IsOptimized value.
        return found?.IsOptimized == true;
    }

    internal static string ResultMessage(
        bool edgeStartupBoostOptimized,
        bool batchSucceeded,
        string status)
    {
        // Cancellation is matched by exact ordinal status text and takes priority over a
        // successful batch.
        if (string.Equals(
                status,
                "已取消一键优化",
                StringComparison.Ordinal))
        {
            return "已取消优化。";
        }

        if (batchSucceeded)
        {
            return "优化完成。";
        }

        // Reached only when the batch failed; an optimized Edge startup boost picks
        // partial-success wording over retry wording.
        return edgeStartupBoostOptimized
            ? "Edge 启动增强已优化，其他项目未全部完成。请到系统伴侣查看。"
            : "优化未完成，请到系统伴侣查看未完成项后重试。";
    }

    /// <summary>
    /// Other titles, or a matching confirm title with a different message prefix, are returned
    /// unchanged.
    /// </summary>
    internal static (string Title, string Message) Confirmation(
        string title,
        string message) => title switch
        {
            "确认全量优化" => (
                "一键优化",
                "关闭应用自启动（含远控、服务和普通白名单），并执行系统优化、迁移和所选清理。\n" +
                "远控重启后可能不可用；迁移可能关闭应用，清理不可恢复；自动更新可能暂停。系统关键项保留。\n" +
                "是否继续？"),
            "确认执行" when message.StartsWith(
                "将关闭所有可安全关闭的应用自启动",
                StringComparison.Ordinal) => (
                "关闭应用自启动",
                "关闭应用自启动（含远控、服务和普通白名单），保留系统关键项，不结束当前应用进程。\n重启后远控可能不可用。是否继续？"),
            _ => (title, message)
        };
}

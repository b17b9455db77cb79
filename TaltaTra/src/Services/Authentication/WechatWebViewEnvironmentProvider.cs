/*
 * Creates the one WebView2 environment that the WeChat sign-in window shares, with its user data
 * under the local application data folder. WarmUpAsync starts the creation early at startup and
 * never throws; a creation that failed (for example a missing runtime) is started again on the
 * next request, so a repaired runtime is picked up without a stale failure.
 */
using Microsoft.Web.WebView2.Core;

namespace TaltaTra.Services.Authentication;

internal static class WechatWebViewEnvironmentProvider
{
    private static readonly object Gate = new();
    private static Task<CoreWebView2Environment>? environmentTask;

    private static string UserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "WebView2");

    public static async Task WarmUpAsync()
    {
        try
        {
            await GetEnvironmentAsync();
        }
        catch (Exception ex)
        {
            // The sign-in window asks again and offers the repair when it is opened.
            WebView2RuntimeRepairService.WriteDiagnostic($"warm-up-failed type={ex.GetType().Name} hresult=0x{ex.HResult:X8}");
        }
    }

    internal static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        lock (Gate)
        {
            if (environmentTask is null || environmentTask.IsFaulted || environmentTask.IsCanceled)
            {
                environmentTask = CreateAsync();
            }
            return environmentTask;
        }
    }

    private static async Task<CoreWebView2Environment> CreateAsync()
    {
        Directory.CreateDirectory(UserDataFolder);
        return await CoreWebView2Environment.CreateAsync(null, UserDataFolder);
    }
}

/*
 * Decides whether the auto-beauty effect may start from cached credentials before the account
 * check returns, and whether such a provisional start must be undone. All state sits behind one
 * lock. A definitive rejection blocks further starts and credential updates until a later
 * successful authentication resets the flags.
 */
namespace TaltaTra.Services;


// 有本地缓存凭据时，可在账号确认前临时启动效果。
// 账号请求失败不是服务端拒绝；只有明确拒绝后才需要清理已启动的效果。
internal sealed class DesktopBeautyStartupAccess {
    private readonly object sync = new();
    private bool cachedCredentials;
    private bool rejected;
    private bool startedLocally;

    internal bool CleanupRequired { get { lock (sync) { return rejected && startedLocally; } } }
    internal bool HasProvisionalEffects { get { lock (sync) { return startedLocally; } } }
    internal bool MayContinue { get { lock (sync) { return !rejected; } } }

    internal void SetLocalCredentials(bool available) {
        // After a rejection, credential updates are ignored, so a stale cache cannot re-enable
        // starting.
        lock (sync) if (!rejected) cachedCredentials = available;
    }

    internal bool CanStart(string feature, bool enabled, bool automaticStartup,
        bool showAccessWindow) {
        lock (sync) return cachedCredentials && !rejected && enabled && automaticStartup
            && !showAccessWindow && string.Equals(feature, "auto-beauty", StringComparison.OrdinalIgnoreCase);
    }

    internal void MarkLocalStart() { lock (sync) startedLocally = true; }

    internal void ObserveAccount(bool authenticated, bool definitivelyRejected) {
        lock (sync) {
            // Authentication clears all three flags, so CanStart returns false until credentials
            // are set again. A failure that is not definitive changes nothing.
            if (authenticated) {
                cachedCredentials = false;
                rejected = false;
                startedLocally = false;
            } else if (definitivelyRejected) {
                cachedCredentials = false;
                rejected = true;
            }
        }
    }

    internal void CompleteCleanup() { lock (sync) startedLocally = false; }
}

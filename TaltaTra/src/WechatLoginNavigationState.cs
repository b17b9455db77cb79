/*
 * Tracks one login attempt at a time: a generation number identifies the attempt, and navigation
 * ids are accepted, replaced or retired so that events from an old attempt or an abandoned page
 * are ignored. The caller begins an attempt, registers the expected authorization address for that
 * generation, then reports each navigation start. Only a start to that address, or a later start
 * once an id has been accepted, becomes current.
 */
namespace TaltaTra;
using System;
using System.Collections.Generic;

// 一次微信登录尝试必须拥有自己的会话编号和导航标识；
// 网页加载事件只能保证：先返回服务端登录码，后扫码页面加载。
internal sealed class WechatLoginNavigationState {
    private readonly HashSet<ulong> retiredNavigationIds = [];
    private long generation;
    private ulong? navigationId;
    private Uri? currentSource;
    private Uri? expectedAuthorization;
    private bool navigationFailed;

    public bool IsAttemptActive { get; private set; }
    public long CurrentGeneration => generation;
    public Uri? CurrentSource => currentSource;

    /// <summary>
    /// Stopping first retires any live navigation id, so the new attempt starts clean and gets the
    /// next generation, e.g. 1 then 2.
    /// </summary>
    public long BeginAttempt() {
        StopAttempt();
        IsAttemptActive = true;
        return ++generation;
    }

    public void StopAttempt() {
        if (navigationId is { } current) {
            retiredNavigationIds.Add(current);
        }
        IsAttemptActive = false;
        navigationId = null;
        currentSource = null;
        expectedAuthorization = null;
        navigationFailed = false;
    }

    public bool IsCurrentAttempt(long value) => IsAttemptActive && value == generation;

    public void ExpectAuthorizationNavigation(long value, Uri uri) {
        if (IsCurrentAttempt(value)) {
            expectedAuthorization = uri;
        }
    }

    /// <summary>
    /// With no expected address and no accepted id yet, every start is refused. A matching address
    /// is cleared once accepted, so later navigations are taken only as continuations of an
    /// accepted id.
    /// </summary>
    public bool TryStartNavigation(ulong id, Uri uri) {
        if (!IsAttemptActive || retiredNavigationIds.Contains(id)) {
            return false;
        }
        // 微信可以在同一个编号下被服务端重定向。最终授权页只会接受一次。
        if (expectedAuthorization is not null) {
            if (!expectedAuthorization.Equals(uri)) {
                return false;
            }
            expectedAuthorization = null;
        } else if (navigationId is null) {
            return false;
        }
        // A new id replaces the current one and the old id is retired, so its late events fail
        // IsCurrentNavigation and can never be started again.
        if (navigationId is { } current && current != id) {
            retiredNavigationIds.Add(current);
        }
        navigationId = id;
        currentSource = uri;
        navigationFailed = false;
        return true;
    }

    public void FailCurrentNavigation() => navigationFailed = true;

    /// <summary>
    /// A failed navigation stays non-current until another accepted start clears the flag.
    /// </summary>
    public bool IsCurrentNavigation(ulong id) => IsAttemptActive && !navigationFailed && navigationId == id;

    public bool IsCurrentSource(Uri uri) => IsAttemptActive && currentSource?.Equals(uri) == true;
}

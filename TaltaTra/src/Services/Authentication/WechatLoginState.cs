/*
 * States a single WeChat poll can return: still pending, signed in, refused, or rate-limited.
 */
namespace TaltaTra.Services.Authentication;

internal enum WechatLoginState
{
    Pending,
    Success,
    Failed,
    RateLimited
}

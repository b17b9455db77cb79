/*
 * States a single WeChat poll can return: still pending, completed, or rate-limited.
 */
namespace TaltaTra.Services.Authentication;

internal enum WechatPollState
{
    Pending,
    Completed,
    RateLimited
}

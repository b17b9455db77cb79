/*
 * Two immutable records hold the account and invitation state shown in the status bar, and each
 * offers one shared default instance for when no data is available, so callers can always hold a
 * non-null snapshot.
 */
namespace TaltaTra.Services;

/// <summary>登录账号的只读摘要，用于 Player 底部状态栏显示。</summary>
internal sealed record ShellAccountSnapshot(
    bool IsAuthenticated,
    string DisplayName,
    string ZenberexId,
    int? InvitationCount,
    string MembershipName,
    DateTimeOffset? MembershipExpiresAt,
    bool MembershipPermanent,
    bool MembershipActive,
    bool HasAuthoritativeIdentity)
{
    /// <summary>
    /// All flags are false and optional values null, so a missing account never shows as authorized
    /// or as having active membership.
    /// </summary>
    public static ShellAccountSnapshot LoggedOut { get; } = new(
        IsAuthenticated: false,
        DisplayName: "未登录",
        ZenberexId: string.Empty,
        InvitationCount: null,
        MembershipName: string.Empty,
        MembershipExpiresAt: null,
        MembershipPermanent: false,
        MembershipActive: false,
        HasAuthoritativeIdentity: false);
}

/// <summary>账号邀请信息的只读摘要，用于在 Player 状态栏显示邀请码和邀请进度。</summary>
internal sealed record ShellInvitationSnapshot(
    bool IsLoaded,
    string InviteCode,
    int InvitedCount,
    bool Redeemed,
    DateTimeOffset? RedeemedAt,
    int? NextMilestone,
    string? NextReward)
{
    /// <summary>
    /// IsLoaded being false is what separates "not fetched yet" from a loaded account with zero
    /// invites, since InvitedCount is 0 in both cases.
    /// </summary>
    public static ShellInvitationSnapshot Empty { get; } = new(
        IsLoaded: false,
        InviteCode: string.Empty,
        InvitedCount: 0,
        Redeemed: false,
        RedeemedAt: null,
        NextMilestone: null,
        NextReward: null);
}

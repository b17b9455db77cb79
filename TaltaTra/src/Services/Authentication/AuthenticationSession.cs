/*
 * Immutable positional records with value equality and no behavior, carrying tokens, user,
 * invitation and plan data between account-service code.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaTra.Services.Authentication;

/// <summary>
/// Expiry is an absolute DateTimeOffset, so checks compare it directly against the current time.
/// </summary>
internal sealed record ZenberexAuthTokens(string AccessToken, string RefreshToken, DateTimeOffset AccessTokenExpiresAt);

/// <summary>
/// Membership permanence is a flag separate from the nullable expiry time.
/// </summary>
internal sealed record ZenberexAuthenticatedUser(
    long Id,
    string AuthProvider,
    string InviteCode,
    int? InvitationCount,
    string MembershipStatus,
    DateTimeOffset? MembershipExpiresAt,
    bool MembershipPermanent);

internal sealed record ZenberexInvitationStatus(
    string InviteCode,
    int InvitedCount,
    bool Redeemed,
    DateTimeOffset? RedeemedAt,
    int? NextMilestone,
    string? NextReward,
    string MembershipStatus,
    DateTimeOffset? MembershipExpiresAt,
    bool MembershipPermanent);

internal sealed record ZenberexInvitationRedemption(bool Success, string Message);

/// <summary>
/// Price is a whole number of cents, e.g. 499 means 4.99 in Currency.
/// </summary>
internal sealed record ZenberexMembershipPlan(
    string Code,
    string Name,
    string Description,
    long AmountCents,
    string Currency,
    int DurationDays,
    bool GrantsPermanent);

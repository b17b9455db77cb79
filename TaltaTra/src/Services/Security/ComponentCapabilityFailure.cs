/*
 * Results of verifying a component capability: None means success, and the other members name the
 * check that failed, such as signature, time window or replay.
 */
using System.Text.Json;
using TaltaTra.Services.Authentication;

namespace TaltaTra.Services.Security;

internal enum ComponentCapabilityFailure
{
    None,
    MembershipRequired,
    InvalidRequest,
    WrongComponent,
    WrongBuild,
    WrongAction,
    WrongParameters,
    WrongProcess,
    WrongProcessStart,
    WrongWindowsSession,
    WrongSession,
    NotYetValid,
    Expired,
    InvalidSignature,
    Replayed
}

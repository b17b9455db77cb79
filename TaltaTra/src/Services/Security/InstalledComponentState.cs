/*
 * One component found installed beside the shell, named by the identity a device licence binds to.
 */
using TaltaTra.Services.Authentication;

namespace TaltaTra.Services.Security;

internal sealed record InstalledComponentState(DeviceLicenseComponentV1 Identity);
